/*
 * Declares an empty class with no members, so only its type distinguishes it.
 */
using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Messaging
{
    public class SyncDirectoryEndSender
    {

    }
}
