// Stand-in for the senhasegura PAM's A2A API (not the product): serves the OAuth2 token and the
// /iso/pam credential, device and key paths that GarvaLor.Providers.Senhasegura calls, computed
// from the JSON data file named by --data. Start:
//   dotnet run --project stubs/SenhaseguraPam -- --urls http://127.0.0.1:5080 --data pam-data.json
SenhaseguraPamStub.Create(args).Run();
