// Stands in for the app's backend API: starts the stand-in server (ApiServerApp), e.g.
//   dotnet run --project stubs/ApiServer --urls http://127.0.0.1:5080
// and the app reaches it with url.txt = http://127.0.0.1:5080/www (any first path segment works).
//
// What seed.json holds (times relative to the server's start; 100 credits = RM 1):
// - agents: agent1 / secret1 (access code AC1001, agent AG1001, 500000 credits);
//           agent2 / secret2 (AC1002, AG1002, 300 credits: too little for most payments).
// - states 1 Selangor, 2 Pulau Pinang. Councils: 1 MBSI (state 1, min 30 min, gap 30, enforced
//   all day every day, 80 credits/h), 2 MPTJ (state 2, min 60, gap 15, enforced 08:00-18:00
//   Mon-Sat, 60 credits/h). Operator (gated) 11 GPK (state 1).
// - areas (detectArea picks the nearest council area within 2 km): 101 Jalan Melati 3.0738,101.5183
//   and 102 Pusat Bandar Seri Indah 3.0850,101.5300 (MBSI); 201 Lebuh Pantai 5.4164,100.3327 and
//   202 Jalan Sungai 5.4100,100.3200 (MPTJ, hour parking only); 1101 Menara Gerbang (GPK, permit).
// - rates: permits 11 MBSI 8000, 12 MPTJ 6000, 13 GPK 15000 credits/month; bays 21 MBSI Business
//   30000, 22 MBSI Residential 20000, 23 MPTJ Business 25000 credits/month.
// - members: 1 Nur Aisyah, aisyah@example.com, 0123456789, 1500 credits, vehicles WXY1234 (11),
//   BKL88 (12); 2 Tan Ah Kow, tan@example.com, 0198765432, 0 credits, PKM5566 (21).
// - parkings: 5001 WXY1234 in area 101, started 30 min ago, 120 min (active; paid by agent1);
//   5002 PKM5566 in area 201, ended a day ago
//   (paid by agent1, so its history spans two days).
// - compounds: 9001 MBSI2024000123 WXY1234 RM30 payable; 9002 MBSI2024000456 WXY1234 RM100 not
//   payable; 9003 MPTJ2024000789 PKM5566 RM50 payable.
// - permit 7001 (member 1, WXY1234, area 101, ends in 30 days); bays 8001 B12 (member 1, Active),
//   8002 M05 (member 1, Expired). Top-ups of agent1: TP0000101, TP0000102.
// SMS codes (registerMember) and e-mails (mailToClient, recoverPassword) are printed on stdout.
ApiServerApp.Create(args).Run();
