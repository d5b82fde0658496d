// Stand-in for the Godot engine's executable: [--headless] [--path DIR] [--log-file F] [-- args];
// runs the project's main scene in real time until SceneTree.Quit and exits with its code.
Environment.Exit(Godot.StandIn.Host.FromCommandLine(args).Run());
