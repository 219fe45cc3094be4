// Stand-in for the Alratra marketplace server (not the real service): starts the in-memory replacement.
// dotnet run --project stubs/Marketplace -- --urls http://127.0.0.1:5080
//   [--access-token-seconds 300] [--developers alice,bob] [--seed-folder <zips>] [--package-folder <dir>]
Alratra.Marketplace.MarketplaceServer.Build(args).Run();
