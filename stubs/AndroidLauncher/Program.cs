/*
 * The phone's part: starts the app's [Activity(MainLauncher = true)] class as Android does and
 * runs the text screen on stdin and stdout until "quit" or the end of the input.
 */
using System;
using System.Reflection;
using Android.Headless;

using var phone = new Phone(Console.Out);
phone.Launch(Assembly.Load("PeldeRel.Droid"));
string line;
while (!phone.Closed && (line = Console.ReadLine()) != null)
{
    phone.Run(line);
}
if (!phone.Closed)
{
    phone.Run("quit");
}
