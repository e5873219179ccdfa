// STAND-IN for the MELVARIO cloud API, which is not in this repository. An ASP.NET Core minimal
// API serving only the routes the desktop calls, with the Shared DTOs, doing the work for real on
// an in-memory store (Store.cs, seeded from seed.json). Two parts always refuse: the install seat
// check (a licence check: 200 with allowed=false) and credits (billing: balances are 0 and
// flash/charge answers 402 unless a test grants a credit in-process). Sign-in to Microsoft Entra
// is not rebuilt: the caller is named by the mock sign-in's X-Mock-Account-Id header or by a
// "melvario1." session token from the portal hand-off; the role always comes from the store.
// Start: dotnet run --project stubs/MelvarioApi --urls http://127.0.0.1:5169
using MelvarioApi;

var app = MelvarioApiHost.Build(args);
app.Run();
