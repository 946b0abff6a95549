using System;
using PrideVex.Social;
using StandInServers;

// Transcribe FILE [SECONDS]: sends an mp4, aac or mp3 file to the subtitle service, here the
// stand-in server started in this process, and prints the SRT it gives back.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Transcribe FILE [SECONDS]");
    return 2;
}
using (StandInServer server = StandInServer.Start())
{
    FBConnectClient client = new FBConnectClient(server.Url, "example", "example-key", Environment.MachineName);
    client.ProgressEvent += (status, percent) => Console.Error.WriteLine(percent >= 0 ? $"{status} {percent}%" : status.ToString());
    TranscribeClientStatus result = client.TranscribeAudio(args[0], null, "en", args.Length > 1 ? int.Parse(args[1]) : 60).Result;
    if (result != TranscribeClientStatus.Completed)
    {
        Console.Error.WriteLine(result);
        return 1;
    }
    Console.Write(client.SRT);
    return 0;
}
