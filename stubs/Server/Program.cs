// Stand-in for the app's backend (which can't be had): runs the stub server on its own.
await StubServer.StubServerApp.Build(args).RunAsync();
