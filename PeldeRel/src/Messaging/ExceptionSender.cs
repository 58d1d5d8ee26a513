/*
 * Holds a message string paired with an Exception, both freely settable.
 */
using System;

namespace PeldeRel.Messaging
{
    public class ExceptionSender
    {
        public String Message { get; set; }

        public Exception Exception { get; set; }
    }
}
