// The host's part: hands the app to the device's launcher, with this console as the device's input and screen.
using System;

Android.Launcher.Run(typeof(CheckIn.Droid.MainActivity).Assembly, Console.In, Console.Out);
