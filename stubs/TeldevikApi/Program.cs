// Stand-in for the remote media library's HTTP API; see ApiStandIn.cs.
ApiStandIn.Create(args).Run();
