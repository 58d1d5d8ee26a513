/*
 * Password-update result holding a success flag that starts false, an HTTP status code and a
 * message.
 */
using System;
using System.Net;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class UpdatePasswordStatus
    {
        public Boolean Success { get; set; } = false;
        public HttpStatusCode StatusCode { get; set; }
        public String Message { get; set; } = null;
    }
}
