// Stand-in for the simulator's host software (the breathing simulator and the program that drives
// it), which can't be had here. It serves the plug-in's named pipe, prints each line that the
// plug-in sends, and sends the plug-in each line of its standard input once the plug-in has asked
// for that line's kind with SUBSCRIBE, GET or CONNECT. It sends nothing of its own, and ends when
// the plug-in closes the pipe.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

string name = args.Length > 0 ? args[0] : "ALSMonitor";
using NamedPipeServerStream pipe = new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
pipe.WaitForConnection();
UTF8Encoding utf8 = new(false);
StreamReader reader = new(pipe, utf8);
StreamWriter writer = new(pipe, utf8) { AutoFlush = true };
HashSet<string> asked = new();

new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) is not null)
    {
        string kind = line.Split(' ')[0];
        lock (asked)
        {
            while (!asked.Contains(kind))
                Monitor.Wait(asked);
            writer.WriteLine(line);
        }
    }
}) { IsBackground = true }.Start();

try
{
    string sent;
    while ((sent = reader.ReadLine()) is not null)
    {
        Console.WriteLine(sent);
        string[] words = sent.Split(' ');
        if (words.Length > 1 && words[0] is "SUBSCRIBE" or "GET" or "CONNECT")
        {
            lock (asked)
            {
                asked.Add(words[1]);
                Monitor.PulseAll(asked);
            }
        }
    }
}
catch (IOException)
{
    // The plug-in closed the pipe with lines still unread.
}
