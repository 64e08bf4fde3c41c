// Runs the family server with the command-line arguments until shutdown.
FamilyServer.Start(args).WaitForShutdown();
