/*
 * Sign-in result: success, HTTP status and error fields.
 */
using System;
using System.Net;
using System.Security.Cryptography;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class SignInStatus
	{
		public Boolean Success { get; set; } = false;
        public HttpStatusCode StatusCode { get; set; }
		public String Error { get; set; } = null;
		public String ErrorDescription { get; set; } = null;
        /// <summary>
        /// True only when Error exactly equals "mfarequired"; the match is case-sensitive, and a
        /// null Error gives false.
        /// </summary>
        public Boolean MfaRequired { get => (Error == "mfarequired"); }
	}
}
