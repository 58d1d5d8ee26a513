/*
 * Holds a single string constant, SignOut, whose value equals its name.
 */
using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Messaging
{
    public class SignOutSender
    {
        public const string SignOut = "SignOut";
    }
}
