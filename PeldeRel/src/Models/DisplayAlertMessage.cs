/*
 * Holds three strings for an alert: Title, Message and Cancel text.
 */
using System;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class DisplayAlertMessage
    {
        public String Title { get; set; }
        public String Message { get; set; }
        public String Cancel { get; set; }
    }
}
