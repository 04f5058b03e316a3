// Stand-in for the game client (metin2client.exe), which is not rebuilt here: the launcher's Play
// starts it from the game folder; it writes down the folder it was started in, then exits.
using System;
using System.IO;

static class Client
{
	static void Main()
	{
		File.AppendAllText(Environment.GetEnvironmentVariable("STUB_LOG") ?? "/tmp/stub.log",
		                   "metin2client.exe " + Environment.CurrentDirectory + "\n");
	}
}
