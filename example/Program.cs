// The start: does the host's part for ZalnoRix on commands typed one a line.
using System;

Console.WriteLine(Host.Commands);
new Host().Run(Console.In, Console.Out);
