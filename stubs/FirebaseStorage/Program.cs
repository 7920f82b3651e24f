// Stand-in for the cloud profile store (Firebase Storage): serves a local folder to Storage.cs.
// Usage: dotnet run --project stubs/FirebaseStorage -- <folder> <url>
using System;
using System.Threading;
using FirebaseStorage;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: FirebaseStorage <folder> <url>");
    return 2;
}

using var server = new StorageServer(args[0], args[1]);
server.Start();
Console.WriteLine($"Serving {args[0]} at {args[1]}; Ctrl+C stops.");
Thread.Sleep(Timeout.Infinite);
return 0;
