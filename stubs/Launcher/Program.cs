// Starts the app as Android does, then takes the user's commands from the console (see README).
using System;
using Launcher;

var host = new Host { Crashed = () => Environment.Exit(1) };
host.Start();
Console.WriteLine("Commands: " + Host.Commands);
Console.Write(host.Screen());
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("----");
    Console.Write(host.Do(line));
}
host.Stop();
