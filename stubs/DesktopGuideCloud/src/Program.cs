// Stand-in for Desktop Guide's cloud (the hosted sign-in service and the lesson service), for runs
// and tests on this machine only. Start: dotnet run --project stubs/DesktopGuideCloud -- --urls "..."
DesktopGuide.Cloud.CloudHost.Build(args).Run();
