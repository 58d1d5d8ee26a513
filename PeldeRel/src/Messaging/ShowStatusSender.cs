/*
 * Holds one settable status message string and nothing else.
 */
using System;

namespace PeldeRel.Messaging
{
    public class ShowStatusSender
    {
        public String StatusMessage { get; set; }
    }
}
