// Stand-in for the game client TClient.exe, not the game: writes the arguments and the working
// directory it was started with into tclient-started.txt in that directory, prints them and ends.
using System;
using System.IO;

static class TClient
{
    static void Main(string[] args)
    {
        string text = string.Join(" ", args) + "\n" + Environment.CurrentDirectory + "\n";
        File.WriteAllText("tclient-started.txt", text);
        Console.Write(text);
    }
}
