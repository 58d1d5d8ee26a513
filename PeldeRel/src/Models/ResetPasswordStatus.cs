/*
 * Password-reset result: a success flag defaulting to false, an HTTP status code, and error code
 * and description strings.
 */
using System;
using System.Net;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class ResetPasswordStatus
    {
        public Boolean Success { get; set; } = false;
        public HttpStatusCode StatusCode { get; set; }
        public String Error { get; set; } = null;
        public String ErrorDescription { get; set; } = null;
    }
}
