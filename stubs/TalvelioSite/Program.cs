// Stand-in for the launcher's web server (TALVELIO_SITE), not the real one.
// dotnet run --project stubs/TalvelioSite -- <data folder> --urls <addresses>
await CyroRex.Stubs.Site.Build(args[0], args[1..]).RunAsync();
