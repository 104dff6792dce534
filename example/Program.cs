// The start: creates and runs the traceroute test for each host given, as the game would.
using System;
using System.Text.Json;
using BQ.Runtime.Shared.Tests;
using DORDAVIA.Data;

var json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
foreach (var host in args)
{
    // Create gives null on a platform with no registered test, and the next line would then throw.
    var test = TracerouteTest.Create(new ConfigTracerouteTest { host = host });
    await test.PerformTest();
    Console.WriteLine(test);
    Console.WriteLine(test.WasSuccessful());
    Console.WriteLine(JsonSerializer.Serialize(test.GetResult(), json));
}
