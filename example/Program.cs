// Example client: plays the calls read from standard input on stand-in lines (stubs/TAPI3Lib).
// Usage: example <line name> <access code> < calls.txt
using System;
using System.Collections.Generic;
using TAPI3Lib;
using ValleRix.Tapi;

Dictionary<string, Line> lines = new Dictionary<string, Line>();
List<string[]> calls = new List<string[]>();
string input;
while ((input = Console.ReadLine()) != null)
{
	string[] call = input.Split(',');
	if (call[0] != "change" && !lines.ContainsKey(call[0]))
		lines[call[0]] = new Line(call[0]);
	calls.Add(call);
}

CTapi tapi = new CTapi();
tapi.Initialize(args[1]);
tapi.IncomingCall += number => Console.WriteLine("IncomingCall: " + number);
tapi.DeviceName = args[0];
PhoneCall last = null;
foreach (string[] call in calls)
{
	CALL_STATE state = call[1] == "offering" ? CALL_STATE.CS_OFFERING : CALL_STATE.CS_CONNECTED;
	if (call[0] == "change")
		last.Change(state, call[2]);
	else
		last = lines[call[0]].Offer(state, call[2]);
}
tapi.Terminate();
