// Stand-in for RAATServer.exe (the audio transport server) and ZalleRoHelper.exe (the product's
// helper program), which are not part of this repository: it prints one line with its name and
// arguments, then runs until it is killed.
using System;
using System.Threading;

class Helper
{
    static void Main(string[] args)
    {
        Console.WriteLine(AppDomain.CurrentDomain.FriendlyName + " " + string.Join(" ", args));
        Thread.Sleep(Timeout.Infinite);
    }
}
