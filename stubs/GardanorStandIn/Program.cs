/*
 * Starts the stand-in for the Gardanor backend and the sign-in service on the URL given with --urls,
 * e.g. dotnet run --project stubs/GardanorStandIn -- --urls http://127.0.0.1:5080
 */
GardanorStandIn.StandIn.Build(args).Run();
