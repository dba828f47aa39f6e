// Stands in for the app's backend API (the agent API under <url.txt>.citylot.example/m/Agent/):
// the state every endpoint works on, seeded from seed.json and kept in memory, and one handler per
// endpoint, with the parameter spellings each of the app's call sites sends.
using System.Globalization;
using System.Text.Json.Nodes;

class ApiError : Exception { public ApiError(string msg) : base(msg) { } }

class AgentApi
{
	const string Fmt = "yyyy-MM-dd HH:mm:ss", DayFmt = "yyyy-MM-dd", ShowFmt = "dd/MM/yyyy hh:mm tt";
	const string Expired = "Session expired, please login again";
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	static readonly string[] TypeNames = { "PayParking", "ExtendParking", "SellCredit", "AddPermit", "ExtendPermit", "AddReserveBay", "ExtendReserveBay", "PayCompound", "Topup" };
	static readonly string[] ProfileKeys = { "name", "email", "mobileNo", "companyRegNo", "gstNo", "website", "fax", "address1", "address2", "postcode", "city", "state" };
	readonly JsonObject seed;
	readonly JsonArray agents, states, councils, operators, areas, rates, members, parkings, summonses, permits, bays, topups;
	readonly List<JsonObject> transactions = new();
	readonly Dictionary<string, JsonObject> tokens = new();
	readonly Dictionary<int, string> smsCodes = new();
	int receiptSeq;
	IQueryCollection q;
	string baseUrl;

	public AgentApi(JsonObject s)
	{
		seed = s;
		JsonArray A(string k) => s[k]?.AsArray() ?? new JsonArray();
		(agents, states, councils, operators, areas, rates) = (A("agents"), A("states"), A("councils"), A("operators"), A("areas"), A("rates"));
		(members, parkings, summonses, permits, bays, topups) = (A("members"), A("parkings"), A("summonses"), A("permits"), A("bays"), A("topups"));
		var now = Minute(DateTime.Now);
		foreach (var n in summonses) n["compoundDate"] = now.Date.AddDays(I(n, "compoundDays")).AddHours(10).ToString(Fmt);
		foreach (var n in permits.Concat(bays))
		{
			n["startDate"] = now.Date.AddDays(I(n, "startDays")).ToString(Fmt);
			n["endDate"] = now.Date.AddDays(I(n, "endDays")).ToString(Fmt);
		}
		foreach (var n in topups) n["transactionDate"] = now.AddDays(I(n, "days")).ToString(Fmt);
		foreach (var n in parkings)
		{
			var start = now.AddMinutes(I(n, "startMinutes"));
			int minutes = I(n, "durationMinutes");
			n["startTime"] = start.ToString(Fmt);
			n["endTime"] = start.AddMinutes(minutes).ToString(Fmt);
			if (n["agent"] != null)
				RecordParking(Find(agents, I(n, "agent")), n.AsObject(), 0, minutes, ParkingCredit(AreaOf(I(n, "fk_area")), start, minutes, false), start);
		}
	}

	public JsonObject Handle(string name, IQueryCollection query, string url)
	{
		lock (this)
		{
			(q, baseUrl) = (query, url);
			try
			{
				return name switch
				{
					"login" => Login(),
					"readAgentProfile" => ReadAgentProfile(),
					"readCreditBalance" => Ok(new JsonObject { ["creditBalance"] = I(Agent(), "creditBalance") }),
					"initialData" => InitialData(),
					"calculateParkingCredit" => Ok(new JsonObject { ["parkingCredit"] = ParkingCredit(AreaOf(PI("areaID")), Minute(DateTime.Now), (int)Math.Round(PD("parkingDuration")), true) }),
					"findActiveParking" => FindActiveParking(),
					"findMember" => FindMember(),
					"detectArea" => DetectArea(),
					"readArea" => ReadArea(),
					"payParking" => PayParking(),
					"extendParking" => ExtendParking(),
					"getCouncilrates" => GetCouncilrates(),
					"getCouncilDetails" => GetCouncilDetails(),
					"getReceiptStuff" => GetReceiptStuff(),
					"sellCredit" => SellCredit(),
					"registerMember" => RegisterMember(),
					"validateSMSCode" => ValidateSMSCode(),
					"addVehicle" => AddVehicle(),
					"findSummon" => FindSummon(),
					"paySummon" => PaySummon(),
					"listPermitByMember" => ListPermitByMember(),
					"addPermit" => AddPermit(false),
					"extendPermit" => AddPermit(true),
					"getDurationMax" => Top(new JsonObject { ["limit"] = I(seed, "maxDurationMonths") }),
					"getDates" => GetDates(),
					"getCreditCost" => GetCreditCost(),
					"findMemberBay" => FindMemberBay(),
					"applyReserveBay" => ApplyReserveBay(),
					"extendReserveBay" => ExtendReserveBay(),
					"readTransactionHistory" => ReadTransactionHistory(),
					"readTransactionDetails" => ReadTransactionDetails(),
					"readTopupHistory" => ReadTopupHistory(),
					"updateProfile" => UpdateProfile(),
					"changePassword" => ChangePassword(),
					"mailToClient" => MailToClient(),
					"recoverPassword" => RecoverPassword(),
					_ => throw new ApiError("Unknown request " + name)
				};
			}
			catch (ApiError e)
			{
				return new JsonObject { ["status"] = "0", ["msg"] = e.Message };
			}
		}
	}

	// ---- replies, parameters and lookups ----
	static JsonObject Ok(JsonNode data, string msg = "Success") => new() { ["status"] = "1", ["msg"] = msg, ["data"] = data };
	static JsonObject Top(JsonObject fields) { fields["status"] = "1"; fields["msg"] = "Success"; return fields; }
	static JsonArray Arr(IEnumerable<JsonNode> items) => new(items.ToArray());
	static string S(JsonNode n, string k) => n?[k]?.ToString();
	static int I(JsonNode n, string k) => int.Parse(n[k].ToString(), Inv);
	static double D(JsonNode n, string k) => double.Parse(n[k].ToString(), Inv);
	static decimal Dec(JsonNode n, string k) => decimal.TryParse(S(n, k), NumberStyles.Float, Inv, out var d) ? d : throw new ApiError("Invalid " + k);
	static DateTime DT(JsonNode n, string k) => DateTime.ParseExact(S(n, k), Fmt, Inv);
	static DateTime Minute(DateTime d) => new(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);
	static string Plate(string s) => new((s ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
	static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());
	static JsonObject Find(JsonArray arr, int id) => arr.FirstOrDefault(n => I(n, "id") == id)?.AsObject();
	static int NextId(IEnumerable<JsonNode> arr, string key = "id") => arr.Select(n => I(n, key)).DefaultIfEmpty(0).Max() + 1;
	static DateTime AddMonths(DateTime d, decimal months) => d.AddMonths((int)months).AddDays((double)(months - (int)months) * 30);
	static DateTime Day(string s) => DateTime.TryParse(s?.Trim(), Inv, DateTimeStyles.None, out var d) ? d.Date : throw new ApiError("Invalid date " + s);

	string P(params string[] names)
	{
		foreach (var n in names)
			if (q.TryGetValue(n, out var v)) return v.ToString().Trim();
		return null;
	}
	int PI(params string[] n) => int.TryParse(P(n), NumberStyles.Integer, Inv, out var i) ? i : throw new ApiError("Invalid " + n[0]);
	double PD(params string[] n) => double.TryParse(P(n)?.Replace(',', '.'), NumberStyles.Float, Inv, out var d) ? d : throw new ApiError("Invalid " + n[0]);
	decimal PDec(params string[] n) => decimal.TryParse(P(n)?.Replace(',', '.'), NumberStyles.Float, Inv, out var d) && d > 0 ? d : throw new ApiError("Invalid " + n[0]);
	JsonObject Agent() => tokens.TryGetValue(P("accessToken", "access_token", "apiToken", "accesstoken", "token") ?? "", out var a) ? a : throw new ApiError(Expired);
	JsonObject Council(int id) => Find(councils, id) ?? Find(operators, id);
	JsonObject AreaOf(int id) => Find(areas, id) ?? throw new ApiError("Area not found");
	string StateName(JsonNode council) => S(Find(states, I(council, "fk_state")), "name") ?? "";
	string Logo(string name) => $"{baseUrl}/logo/{name}.png";
	public bool HasLogo(string file) => file is "header.png" or "poweredby.png" || councils.Concat(operators).Any(c => S(c, "code") + ".png" == file);
	IEnumerable<JsonObject> Members() => members.Select(m => m.AsObject()).Where(m => m["verified"]?.GetValue<bool>() != false);
	JsonObject MemberBy(string email, string mobile) => Members().FirstOrDefault(m =>
		!string.IsNullOrEmpty(email) && string.Equals(S(m, "email"), email, StringComparison.OrdinalIgnoreCase)
		|| Digits(mobile) != "" && Digits(S(m, "mobileNo")) == Digits(mobile));
	JsonObject MemberJson(JsonObject m) => new() { ["memberID"] = I(m, "id"), ["fk_member"] = I(m, "id"), ["name"] = S(m, "name"), ["email"] = S(m, "email"), ["mobileNo"] = S(m, "mobileNo"), ["vehicles"] = m["vehicles"].DeepClone() };
	double Gst(int credit) { int r = I(seed, "gstRate"); return Math.Round(credit / 100.0 * r / (100 + r), 2); }

	static void Afford(JsonObject agent, int credit)
	{
		if (I(agent, "creditBalance") < credit) throw new ApiError($"Not enough credit: {credit} credits needed, {I(agent, "creditBalance")} available");
	}

	static void Charge(JsonObject agent, int credit)
	{
		Afford(agent, credit);
		agent["creditBalance"] = I(agent, "creditBalance") - credit;
	}

	// A transaction of the agent's history; rowID holds the ids that receipts and e-mails refer to.
	JsonObject Record(JsonObject agent, int type, string description, int credit, IEnumerable<int> rowIds, JsonObject details, DateTime? when = null)
	{
		int id = transactions.Count + 1;
		var date = when ?? DateTime.Now;
		var t = new JsonObject
		{
			["id"] = id, ["agent"] = I(agent, "id"), ["type"] = type, ["date"] = date.ToString(Fmt), ["referenceNo"] = $"RC{date:yyMMdd}{++receiptSeq:D5}",
			["description"] = description, ["credit"] = credit, ["rowID"] = Arr((rowIds ?? new[] { id }).Select(r => (JsonNode)r.ToString())), ["details"] = details
		};
		transactions.Add(t);
		return t;
	}

	JsonObject Transaction(int type, string ids, int? agentId)
	{
		string id = ids ?? "";
		if (id.StartsWith("[")) try { id = JsonNode.Parse(id)[0]?.ToString() ?? ""; } catch (Exception) { }
		return transactions.FirstOrDefault(t => I(t, "type") == type && (agentId == null || I(t, "agent") == agentId) && t["rowID"].AsArray().Any(r => r.ToString() == id))
			?? throw new ApiError("Transaction not found");
	}

	// ---- agent ----
	JsonObject Login()
	{
		var a = agents.FirstOrDefault(n => S(n, "username") == P("username") && S(n, "password") == P("password"))?.AsObject()
			?? throw new ApiError("Invalid username or password");
		var token = Guid.NewGuid().ToString("N");
		tokens[token] = a;
		return Ok(new JsonObject { ["accessToken"] = token, ["accessCode"] = S(a, "accessCode"), ["agentCode"] = S(a, "agentCode"), ["agentCompany"] = S(a, "agentCompany") });
	}

	JsonObject ReadAgentProfile()
	{
		var a = Agent();
		var d = new JsonObject();
		foreach (var k in ProfileKeys) d[k] = S(a, k) ?? "";
		return Ok(d);
	}

	JsonObject UpdateProfile()
	{
		var a = Agent();
		if (string.IsNullOrEmpty(P("name"))) throw new ApiError("Name is required");
		foreach (var k in new[] { "name", "mobileNo", "gstNo", "fax", "website" })
			if (P(k) != null) a[k] = P(k);
		return Ok(null, "Profile updated");
	}

	JsonObject ChangePassword()
	{
		var a = Agent();
		if (S(a, "password") != P("currentPassword")) throw new ApiError("Current password is incorrect");
		if (string.IsNullOrEmpty(P("newPassword"))) throw new ApiError("New password is required");
		a["password"] = P("newPassword");
		foreach (var t in tokens.Where(t => t.Value == a).ToList()) tokens.Remove(t.Key);
		return Ok(null, "Password changed, please login again");
	}

	JsonObject RecoverPassword()
	{
		var a = agents.FirstOrDefault(n => S(n, "username") == P("username")) ?? throw new ApiError("Username not found");
		var temp = Guid.NewGuid().ToString("N")[..8];
		a["password"] = temp;
		Console.WriteLine($"[MAIL to {S(a, "email")}] Password recovery for {S(a, "username")}: your temporary password is {temp}");
		return Ok(null, "Recovery e-mail sent");
	}

	JsonObject InitialData()
	{
		JsonArray List(JsonArray list) => Arr(list.Select(c => (JsonNode)new JsonObject
		{
			["id"] = I(c, "id"), ["fk_state"] = I(c, "fk_state"), ["code"] = S(c, "code"), ["name"] = S(c, "name"), ["minParkingDuration"] = I(c, "minParkingDuration"),
			["parkingDurationGap"] = I(c, "parkingDurationGap"), ["stateName"] = StateName(c), ["shortName"] = S(c, "shortName")
		}));
		return Ok(new JsonObject
		{
			["state"] = Arr(states.Select(s => (JsonNode)new JsonObject { ["id"] = I(s, "id"), ["name"] = S(s, "name") })),
			["council"] = List(councils), ["operator"] = List(operators)
		});
	}

	// ---- parking ----
	// Credit for parking in an area: the council's hourly rate over the minutes that fall within its
	// enforcement hours and days; 0 when none do or (when checked) the duration is off-interval.
	int ParkingCredit(JsonObject area, DateTime start, int minutes, bool checkInterval)
	{
		var c = Council(I(area, "fk_council"));
		if (minutes <= 0 || checkInterval && (minutes < I(c, "minParkingDuration") || minutes % I(c, "parkingDurationGap") != 0)) return 0;
		int M(string hhmm) => int.Parse(hhmm.Split(':')[0]) * 60 + int.Parse(hhmm.Split(':')[1]);
		int from = M(S(c, "enforceFrom")), to = M(S(c, "enforceTo")), chargeable = 0;
		var days = c["enforceDays"].AsArray().Select(d => int.Parse(d.ToString())).ToHashSet();
		for (var t = start; t < start.AddMinutes(minutes); t = t.AddMinutes(1))
			if (days.Contains((int)t.DayOfWeek) && t.Hour * 60 + t.Minute >= from && t.Hour * 60 + t.Minute < to) chargeable++;
		var rate = rates.Where(r => S(r, "kind") == "parking" && I(r, "type") == 1 && I(r, "fk_council") == I(c, "id") && (I(r, "fk_area") == 0 || I(r, "fk_area") == I(area, "id")))
			.OrderByDescending(r => I(r, "fk_area")).FirstOrDefault() ?? throw new ApiError("No parking rate for this area");
		return (int)Math.Ceiling(D(rate, "rate") * chargeable / 60);
	}

	JsonObject RecordParking(JsonObject agent, JsonObject p, int type, int minutes, int credit, DateTime when)
	{
		var area = AreaOf(I(p, "fk_area"));
		var c = Council(I(area, "fk_council"));
		var details = new JsonObject
		{
			["state"] = StateName(c), ["council"] = S(c, "code"), ["area"] = S(area, "name"), ["vehicleNo"] = S(p, "vehicleNo"), ["parkingDuration"] = minutes,
			["startTime"] = S(p, "startTime"), ["endTime"] = S(p, "endTime"), ["parkingCredit"] = credit, ["customerCode"] = S(agent, "agentCode"),
			["gstrate"] = I(seed, "gstRate"), ["gstamount"] = Gst(credit)
		};
		var desc = $"{(type == 0 ? "Parking" : "Parking extension")} {S(p, "vehicleNo")} at {S(area, "name")} ({S(c, "code")}), {minutes} min";
		return Record(agent, type, desc, credit, null, details, when);
	}

	JsonObject ParkingReceipt(JsonObject agent, JsonObject t)
	{
		var d = t["details"].DeepClone().AsObject();
		d["id"] = I(t, "id");
		d["receiptNo"] = S(t, "referenceNo");
		d["description"] = S(t, "description");
		d["creditBalance"] = I(agent, "creditBalance");
		return Ok(d);
	}

	JsonObject FindActiveParking()
	{
		Agent();
		var v = Plate(P("vehicleNo"));
		var list = parkings.Where(p => S(p, "vehicleNo") == v && DT(p, "endTime") > DateTime.Now).Select(p =>
		{
			var area = AreaOf(I(p, "fk_area"));
			return (JsonNode)new JsonObject
			{
				["id"] = I(p, "id"), ["vehicleNo"] = v, ["code"] = S(Council(I(area, "fk_council")), "code"), ["name"] = S(area, "name"),
				["fk_area"] = I(area, "id"), ["startTime"] = S(p, "startTime"), ["endTime"] = S(p, "endTime")
			};
		}).ToList();
		return list.Count == 0 ? throw new ApiError("No active parking found for " + v) : Ok(Arr(list));
	}

	JsonObject DetectArea()
	{
		var code = P("access_code", "c", "accessCode");
		if (string.IsNullOrEmpty(code) || !agents.Any(a => S(a, "accessCode") == code)) throw new ApiError("Invalid access code");
		double lat = PD("latitude", "lat"), lng = PD("longitude", "lng");
		double Km(JsonNode a)
		{
			double r = Math.PI / 180, dLat = (D(a, "lat") - lat) * r, dLng = (D(a, "lng") - lng) * r;
			double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat * r) * Math.Cos(D(a, "lat") * r) * Math.Pow(Math.Sin(dLng / 2), 2);
			return 12742 * Math.Asin(Math.Sqrt(h));
		}
		var best = areas.Where(a => Find(councils, I(a, "fk_council")) != null).OrderBy(Km).FirstOrDefault();
		if (best == null || Km(best) > 2) throw new ApiError("Unable to detect area at this location");
		var c = Find(councils, I(best, "fk_council"));
		return Ok(new JsonObject { ["fk_area"] = I(best, "id"), ["areaname"] = S(best, "name"), ["fk_council"] = I(c, "id"), ["fk_state"] = I(c, "fk_state") });
	}

	JsonObject ReadArea()
	{
		Agent();
		var c = Council(PI("fk_council")) ?? throw new ApiError("Council not found");
		var type = P("type") ?? "";
		return Ok(new JsonObject
		{
			["council"] = Arr(areas.Where(a => I(a, "fk_council") == I(c, "id") && (type == "" || a["types"].AsArray().Any(t => t.ToString() == type)))
				.Select(a => (JsonNode)new JsonObject { ["id"] = I(a, "id"), ["name"] = S(a, "name") }))
		});
	}

	JsonObject PayParking()
	{
		var agent = Agent();
		var area = AreaOf(PI("fk_area"));
		if (I(area, "fk_council") != PI("fk_council")) throw new ApiError("The area is not in this council");
		var vehicle = Plate(P("vehicle_number"));
		if (vehicle == "") throw new ApiError("Vehicle number is required");
		int minutes = PI("duration");
		// entry_date is "yyyy-MM-dd hh:mm tt" with the device's AM/PM designator (Malay PG/PTG).
		var entry = (P("entry_date") ?? "").Replace("PTG", "PM").Replace("PG", "AM");
		var start = DateTime.TryParseExact(entry, "yyyy-MM-dd hh:mm tt", Inv, DateTimeStyles.None, out var d) || DateTime.TryParse(entry, Inv, DateTimeStyles.None, out d)
			? d : throw new ApiError("Invalid entry_date");
		int credit = ParkingCredit(area, start, minutes, true);
		if (credit == 0) throw new ApiError("Nothing to pay: check the duration and the enforcement hours");
		Charge(agent, credit);
		var p = new JsonObject
		{
			["id"] = NextId(parkings), ["agent"] = I(agent, "id"), ["fk_area"] = I(area, "id"), ["vehicleNo"] = vehicle, ["memberId"] = P("member_id") ?? "0",
			["startTime"] = start.ToString(Fmt), ["endTime"] = start.AddMinutes(minutes).ToString(Fmt)
		};
		parkings.Add(p);
		return ParkingReceipt(agent, RecordParking(agent, p, 0, minutes, credit, DateTime.Now));
	}

	JsonObject ExtendParking()
	{
		var agent = Agent();
		var p = Find(parkings, PI("fk_parking")) ?? throw new ApiError("Parking not found");
		int minutes = PI("duration");
		var end = DT(p, "endTime");
		if (end <= DateTime.Now) throw new ApiError("This parking has already ended");
		// Charged as the app prices it before the agent confirms: from now by calculateParkingCredit's
		// rule at or above the council's minimum, else the council's type 1 rate (getCouncilrates) per hour.
		var area = AreaOf(I(p, "fk_area"));
		var c = Council(I(area, "fk_council"));
		int credit = minutes >= I(c, "minParkingDuration") ? ParkingCredit(area, Minute(DateTime.Now), minutes, true)
			: Convert.ToInt32(minutes / 60.0 * D(rates.First(r => S(r, "kind") == "parking" && I(r, "fk_council") == I(c, "id") && I(r, "type") == 1), "rate"));
		if (credit == 0) throw new ApiError("Nothing to pay: check the duration and the enforcement hours");
		Charge(agent, credit);
		p["endTime"] = end.AddMinutes(minutes).ToString(Fmt);
		return ParkingReceipt(agent, RecordParking(agent, p, 1, minutes, credit, DateTime.Now));
	}

	// ---- councils, rates, receipts ----
	IEnumerable<JsonNode> RatesFor(string kind, JsonObject area) => rates.Where(r => S(r, "kind") == kind && I(r, "fk_council") == I(area, "fk_council") && (I(r, "fk_area") == 0 || I(r, "fk_area") == I(area, "id")));

	JsonObject GetCouncilrates()
	{
		IEnumerable<JsonNode> list;
		if (P("fk_membership") != null) list = RatesFor("permit", AreaOf(PI("fk_membership")));
		else if (P("fk_area") != null)
		{
			list = RatesFor("bay", AreaOf(PI("fk_area")));
			if (P("type") != null) list = list.Where(r => I(r, "type") == PI("type"));
		}
		else
		{
			var c = Council(PI("fk_council")) ?? throw new ApiError("Council not found");
			list = rates.Where(r => S(r, "kind") == "parking" && I(r, "fk_council") == I(c, "id"));
		}
		var arr = list.Select(r => (JsonNode)new JsonObject { ["id"] = I(r, "id"), ["name"] = S(r, "name"), ["name_en"] = S(r, "name_en"), ["rate"] = D(r, "rate"), ["type"] = I(r, "type") }).ToList();
		return arr.Count == 0 ? throw new ApiError("No rate found") : Ok(Arr(arr));
	}

	JsonObject GetCouncilDetails()
	{
		var c = Council(PI("id")) ?? throw new ApiError("Council not found");
		var d = new JsonObject();
		foreach (var k in new[] { "address1", "address2", "address3", "postcode", "city", "tel1", "gstNo" }) d[k] = S(c, k) ?? "";
		d["logo"] = Logo(S(c, "code"));
		return Ok(d);
	}

	JsonObject GetReceiptStuff()
	{
		int id = PI("id");
		var c = id == 0 ? null : Council(id) ?? throw new ApiError("Council not found");
		return Top(new JsonObject
		{
			["info"] = S(seed, "receiptInfo"), ["operator"] = (c != null && Find(operators, id) != null ? S(c, "name") : null) ?? S(seed, "receiptOperator"),
			["header_logo"] = Logo("header"), ["footer_logo"] = Logo("poweredby")
		});
	}

	JsonObject GetDates()
	{
		if (Council(PI("fk_council")) == null) throw new ApiError("Council not found");
		var start = Day(P("date", "startDate"));
		if (start < DateTime.Today) start = DateTime.Today;
		return Top(new JsonObject { ["startDate"] = start.ToString(DayFmt), ["endDate"] = AddMonths(start, PDec("duration")).AddDays(-1).ToString(DayFmt) });
	}

	static int CreditCost(double rate, decimal months) => (int)Math.Round(rate * (double)months);

	JsonObject GetCreditCost()
	{
		int credit = CreditCost(PD("density"), PDec("period"));
		return credit <= 0 ? throw new ApiError("Cannot calculate the credit") : Top(new JsonObject { ["credit"] = credit });
	}

	// ---- members ----
	JsonObject FindMember()
	{
		Agent();
		var like = P("vehiclenolike");
		if (like != null)
		{
			like = Plate(like);
			var found = Members().Where(m => like != "" && m["vehicles"].AsArray().Any(v => S(v, "vehicleNo").Contains(like))).Select(m => (JsonNode)MemberJson(m)).ToList();
			return found.Count == 0 ? throw new ApiError("No member found") : Ok(Arr(found));
		}
		var member = MemberBy(P("email"), P("mobileNo")) ?? (int.TryParse(P("memberID"), out var id) ? Members().FirstOrDefault(m => I(m, "id") == id) : null)
			?? throw new ApiError("Member not found");
		var d = MemberJson(member);
		d["creditBalance"] = I(member, "creditBalance");
		return Ok(d);
	}

	JsonObject SellCredit()
	{
		var agent = Agent();
		var m = MemberBy(P("email"), P("mobileNo")) ?? throw new ApiError("Member not found");
		int credit = PI("credit");
		if (credit <= 0) throw new ApiError("Invalid credit");
		Charge(agent, credit);
		int before = I(m, "creditBalance");
		m["creditBalance"] = before + credit;
		bool byEmail = !string.IsNullOrEmpty(P("email"));
		string to = byEmail ? S(m, "email") : S(m, "mobileNo");
		var details = new JsonObject { ["name"] = S(m, "name"), [byEmail ? "email" : "mobileNo"] = to, ["amount"] = credit / 100, ["previousBalance"] = before, ["currentBalance"] = before + credit };
		var t = Record(agent, 2, $"Credit sold to {S(m, "name")}", credit, null, details);
		return Top(new JsonObject
		{
			["referenceNo"] = S(t, "referenceNo"), ["id"] = I(t, "id"),
			["data"] = new JsonObject { ["description"] = S(t, "description"), ["to"] = to, ["rm"] = (credit / 100.0).ToString("0.00", Inv), ["credit"] = credit, ["previousBalance"] = before, ["newBalance"] = before + credit }
		});
	}

	JsonObject RegisterMember()
	{
		Agent();
		string name = P("name"), email = P("email") ?? "", mobile = P("mobileNo");
		if (string.IsNullOrEmpty(name) || Digits(mobile).Length < 9) throw new ApiError("Name and a valid mobile number are required");
		if (MemberBy(email, mobile) != null) throw new ApiError("This mobile number or e-mail is already registered");
		int id = NextId(members);
		var m = new JsonObject { ["id"] = id, ["name"] = name, ["email"] = email, ["mobileNo"] = mobile, ["creditBalance"] = 0, ["verified"] = false, ["vehicles"] = new JsonArray() };
		members.Add(m);
		smsCodes[id] = Random.Shared.Next(100000, 1000000).ToString();
		Console.WriteLine($"[SMS to {mobile}] Your verification code is {smsCodes[id]}");
		return Ok(MemberJson(m));
	}

	JsonObject ValidateSMSCode()
	{
		Agent();
		int id = PI("memberID");
		var m = Find(members, id);
		if (m == null || !smsCodes.TryGetValue(id, out var code) || code != P("svCode")) throw new ApiError("Invalid verification code");
		m["verified"] = true;
		smsCodes.Remove(id);
		return Ok(new JsonObject { ["memberID"] = id });
	}

	JsonObject AddVehicle()
	{
		Agent();
		var m = Find(members, PI("memberID", "member_id")) ?? throw new ApiError("Member not found");
		JsonArray list;
		try { list = JsonNode.Parse(P("vehicles", "vehicle_data") ?? "").AsArray(); }
		catch (Exception) { throw new ApiError("Invalid vehicle data"); }
		if (list.Count == 0) throw new ApiError("No vehicle given");
		var vehicles = m["vehicles"].AsArray();
		var added = new JsonArray();
		foreach (var v in list)
		{
			var no = Plate(S(v, "vehicleNo"));
			if (no == "") throw new ApiError("Vehicle number is required");
			if (vehicles.Any(x => S(x, "vehicleNo") == no)) throw new ApiError($"Vehicle {no} is already registered");
			int id = NextId(members.SelectMany(x => x["vehicles"].AsArray()), "vehiclememberID");
			vehicles.Add(new JsonObject { ["vehiclememberID"] = id, ["vehicleNo"] = no, ["description"] = S(v, "description") ?? "" });
			added.Add(new JsonObject { ["fk_vehiclemember"] = id, ["vehicleNo"] = no });
		}
		return Ok(added);
	}

	// ---- compounds (summonses) ----
	JsonObject SummonJson(JsonNode s)
	{
		var c = Council(I(s, "fk_council"));
		var d = new JsonObject { ["id"] = I(s, "id"), ["council"] = S(c, "code"), ["state"] = StateName(c), ["charge"] = I(s, "charge"), ["creditCharge"] = I(s, "charge") * 100 };
		foreach (var k in new[] { "compoundDate", "vehicleNo", "compoundNo", "bay", "offenceCode", "area", "street", "vehicleType", "vehicleColour", "vehicleModel", "allowCompoundPayment" })
			d[k] = S(s, k) ?? "";
		return d;
	}

	JsonObject FindSummon()
	{
		Agent();
		string no = P("compoundNo") ?? "", v = Plate(P("vehicleNo"));
		if (no != "")
		{
			var s = summonses.FirstOrDefault(x => string.Equals(S(x, "compoundNo"), no, StringComparison.OrdinalIgnoreCase)) ?? throw new ApiError("No compound found");
			return s["paid"] != null ? throw new ApiError($"Compound {no} has already been paid") : Ok(SummonJson(s));
		}
		var list = summonses.Where(x => x["paid"] == null && v != "" && S(x, "vehicleNo") == v).Select(x => (JsonNode)SummonJson(x)).ToList();
		return list.Count == 0 ? throw new ApiError("No compound found") : Ok(Arr(list));
	}

	JsonObject PaySummon()
	{
		var agent = Agent();
		var s = Find(summonses, PI("summon_id")) ?? throw new ApiError("Compound not found");
		if (s["paid"] != null) throw new ApiError("This compound has already been paid");
		if (S(s, "allowCompoundPayment") != "1") throw new ApiError("This compound cannot be paid through an agent");
		int credit = I(s, "charge") * 100;
		Charge(agent, credit);
		s["paid"] = DateTime.Now.ToString(Fmt);
		var t = Record(agent, 7, $"Compound {S(s, "compoundNo")} ({S(s, "vehicleNo")})", credit, null, SummonJson(s));
		return Ok(new JsonObject { ["receiptNo"] = S(t, "referenceNo"), ["date"] = DT(t, "date").ToString(ShowFmt, Inv), ["transactionID"] = I(t, "id") });
	}

	// ---- permits ----
	JsonObject PermitJson(JsonNode p)
	{
		var code = S(Council(I(p, "fk_council")), "code");
		return new JsonObject
		{
			["permitID"] = I(p, "id"), ["vehicleNo"] = S(p, "vehicleNo"), ["code"] = code, ["councilCode"] = code, ["council"] = code, ["fk_council"] = I(p, "fk_council"),
			["fk_area"] = I(p, "fk_area"), ["area"] = S(Find(areas, I(p, "fk_area")), "name"), ["fk_councilrates"] = I(p, "fk_councilrates"),
			["vehicleMemberID"] = p["fk_vehiclemember"]?.DeepClone(), ["startDate"] = S(p, "startDate"), ["endDate"] = S(p, "endDate")
		};
	}

	JsonObject ListPermitByMember()
	{
		Agent();
		int member = PI("member");
		var list = permits.Where(p => I(p, "fk_member") == member).Select(p => (JsonNode)PermitJson(p)).ToList();
		return list.Count == 0 ? throw new ApiError("No permit found") : Ok(new JsonObject { ["permits"] = Arr(list) });
	}

	JsonObject AddPermit(bool extend)
	{
		var agent = Agent();
		JsonArray sent;
		try { sent = JsonNode.Parse(P("permits") ?? "").AsArray(); }
		catch (Exception) { throw new ApiError("Invalid permits"); }
		if (sent.Count == 0) throw new ApiError("No permit given");
		var plan = new List<(JsonNode s, JsonObject p, DateTime start, DateTime end, int rate, int credit)>();
		foreach (var s in sent)
		{
			decimal months = Dec(s, "permitDuration");
			if (months <= 0) throw new ApiError("Invalid permit duration");
			JsonObject p = null;
			DateTime start, end;
			if (extend)
			{
				p = Find(permits, I(s, "permitID")) ?? throw new ApiError("Permit not found");
				start = DT(p, "endDate").AddDays(1) < DateTime.Today ? DateTime.Today : DT(p, "endDate").AddDays(1);
				end = AddMonths(start, months).AddDays(-1);
			}
			else
			{
				if (Find(members, I(s, "fk_member")) == null) throw new ApiError("Member not found");
				if (I(AreaOf(I(s, "fk_area")), "fk_council") != I(s, "fk_council")) throw new ApiError("The area is not in this council");
				(start, end) = (Day(S(s, "startDate")), Day(S(s, "endDate")));
				if (end < start) throw new ApiError("Invalid permit dates");
			}
			int rateId = I(s, extend ? "permitRateID" : "fk_councilrates");
			var rate = Find(rates, rateId);
			if (rate == null || S(rate, "kind") != "permit") throw new ApiError("Permit rate not found");
			plan.Add((s, p, start, end, rateId, CreditCost(D(rate, "rate"), months)));
		}
		int total = plan.Sum(x => x.credit);
		Charge(agent, total);
		var output = new JsonArray();
		foreach (var (s, existing, start, end, rateId, credit) in plan)
		{
			var p = existing;
			if (p == null)
			{
				p = new JsonObject
				{
					["id"] = NextId(permits), ["fk_member"] = I(s, "fk_member"), ["fk_vehiclemember"] = s["fk_vehiclemember"]?.DeepClone(), ["vehicleNo"] = Plate(S(s, "vehicleNo")),
					["fk_council"] = I(s, "fk_council"), ["fk_area"] = I(s, "fk_area"), ["startDate"] = start.ToString(Fmt)
				};
				permits.Add(p);
			}
			p["fk_councilrates"] = rateId;
			p["endDate"] = end.ToString(Fmt);
			var o = PermitJson(p);
			o["startDate"] = start.ToString(Fmt);
			o["permitCredit"] = credit;
			output.Add(o);
		}
		var member = Find(members, I(permits.First(p => I(p, "id") == I(output[0], "permitID")), "fk_member"));
		var desc = (extend ? "Permit extension " : "Permit ") + string.Join(", ", output.Select(o => $"{S(o, "vehicleNo")} ({S(o, "councilCode")})"));
		var details = new JsonObject { ["permits"] = output.DeepClone(), ["gstrate"] = I(seed, "gstRate"), ["gstamount"] = Gst(total) };
		if (!string.IsNullOrEmpty(S(member, "email"))) details["email"] = S(member, "email"); else details["mobileNo"] = S(member, "mobileNo");
		var t = Record(agent, extend ? 4 : 3, desc, total, output.Select(o => I(o, "permitID")), details);
		return Ok(new JsonObject
		{
			["permits"] = output, ["receiptNo"] = S(t, "referenceNo"), ["date"] = DT(t, "date").ToString(ShowFmt, Inv), ["description"] = desc,
			["gstrate"] = I(seed, "gstRate"), ["gstamount"] = Gst(total)
		});
	}

	// ---- reserved bays ----
	JsonObject BayJson(JsonNode b)
	{
		return new JsonObject
		{
			["id"] = I(b, "id"), ["council"] = S(Council(I(b, "fk_council")), "code"), ["fk_council"] = I(b, "fk_council"), ["fk_councilrates"] = I(b, "fk_councilrates"),
			["fk_area"] = I(b, "fk_area"), ["area"] = S(Find(areas, I(b, "fk_area")), "name"), ["bayNo"] = S(b, "bayNo"), ["vehicle"] = S(b, "vehicle"),
			["purpose"] = S(Find(rates, I(b, "fk_councilrates")), "name"), ["status"] = DT(b, "endDate") >= DateTime.Today ? "Active" : "Expired",
			["startDate"] = S(b, "startDate"), ["endDate"] = S(b, "endDate"), ["fk_vehiclemember"] = S(b, "fk_vehiclemember"),
			["transactionInfo"] = b["transactionInfo"]?.DeepClone()
		};
	}

	JsonObject FindMemberBay()
	{
		Agent();
		var m = MemberBy(P("email", "member"), P("mobileNo", "phone")) ?? throw new ApiError("Member not found");
		return Ok(new JsonObject { ["bay"] = Arr(bays.Where(b => I(b, "fk_member") == I(m, "id")).Select(b => (JsonNode)BayJson(b))) });
	}

	JsonObject BayReceipt(JsonObject agent, JsonObject b, int type, DateTime start, decimal months)
	{
		var rate = Find(rates, I(b, "fk_councilrates")) ?? throw new ApiError("Purpose not found");
		int credit = CreditCost(D(rate, "rate"), months);
		Charge(agent, credit);
		if (type == 5) bays.Add(b);
		b["endDate"] = AddMonths(start, months).AddDays(-1).ToString(Fmt);
		var details = BayJson(b);
		details["startDate"] = start.ToString(Fmt);
		details["credit"] = credit;
		var m = Find(members, I(b, "fk_member"));
		details["state"] = StateName(Council(I(b, "fk_council")));
		details["customerCode"] = string.IsNullOrEmpty(S(m, "email")) ? S(m, "mobileNo") : S(m, "email");
		details["registrationNo"] = S(b["transactionInfo"], "registrationNo") ?? "";
		var desc = $"{(type == 5 ? "Reserved bay" : "Reserved bay extension")} {S(b, "bayNo")} at {S(details, "area")} ({S(details, "council")}), {months} month(s)";
		var t = Record(agent, type, desc, credit, new[] { I(b, "id") }, details);
		return Ok(new JsonObject { ["receiptNo"] = S(t, "referenceNo"), ["date"] = DT(t, "date").ToString(ShowFmt, Inv), ["description"] = desc, ["permitID"] = I(b, "id") });
	}

	JsonObject ApplyReserveBay()
	{
		var agent = Agent();
		var m = Find(members, PI("fk_member")) ?? throw new ApiError("Member not found");
		var area = AreaOf(PI("fk_area"));
		if (I(area, "fk_council") != PI("fk_council")) throw new ApiError("The area is not in this council");
		var rate = Find(rates, PI("fk_councilrates"));
		if (rate == null || S(rate, "kind") != "bay" || I(rate, "fk_council") != I(area, "fk_council")) throw new ApiError("Purpose not found");
		JsonObject info;
		try { info = JsonNode.Parse(P("transactionInfo") ?? "{}").AsObject(); }
		catch (Exception) { throw new ApiError("Invalid transactionInfo"); }
		if (string.IsNullOrEmpty(S(info, "bay"))) throw new ApiError("Bay number is required");
		var start = Day(P("startDate"));
		var b = new JsonObject
		{
			["id"] = NextId(bays), ["fk_member"] = I(m, "id"), ["fk_council"] = I(area, "fk_council"), ["fk_area"] = I(area, "id"), ["fk_councilrates"] = I(rate, "id"),
			["bayNo"] = S(info, "bay"), ["vehicle"] = P("vehicle") ?? "Any", ["fk_vehiclemember"] = P("fk_vehiclemember") ?? "[]", ["startDate"] = start.ToString(Fmt), ["transactionInfo"] = info
		};
		return BayReceipt(agent, b, 5, start, PDec("period"));
	}

	JsonObject ExtendReserveBay()
	{
		var agent = Agent();
		var b = Find(bays, PI("id")) ?? throw new ApiError("Reserved bay not found");
		var start = DT(b, "endDate").AddDays(1) < DateTime.Today ? DateTime.Today : DT(b, "endDate").AddDays(1);
		decimal months = PDec("period");
		Afford(agent, CreditCost(D(Find(rates, I(b, "fk_councilrates")), "rate"), months));
		if (P("vehicle") != null) b["vehicle"] = P("vehicle");
		if (P("fk_vehiclemember") is string v && v != "[]") b["fk_vehiclemember"] = v;
		return BayReceipt(agent, b, 6, start, months);
	}

	// ---- history and e-mail ----
	JsonObject ReadTransactionHistory()
	{
		int agent = I(Agent(), "id");
		return Ok(Arr(transactions.Where(t => I(t, "agent") == agent).Select(t => (JsonNode)new JsonObject
		{
			["transactionID"] = I(t, "id"), ["transactionDate"] = S(t, "date"), ["referenceNo"] = S(t, "referenceNo"), ["description"] = S(t, "description"),
			["credit"] = S(t, "credit"), ["status"] = "Success", ["rowID"] = t["rowID"].DeepClone(), ["type"] = I(t, "type")
		})));
	}

	JsonObject ReadTransactionDetails() => Ok(Transaction(PI("type"), P("transactionID"), I(Agent(), "id"))["details"].DeepClone());

	JsonObject ReadTopupHistory()
	{
		int agent = I(Agent(), "id");
		return Ok(Arr(topups.Where(t => I(t, "agent") == agent).Select(t => (JsonNode)new JsonObject
		{
			["receiptNo"] = S(t, "receiptNo"), ["transactionDate"] = S(t, "transactionDate"), ["description"] = S(t, "description"), ["credit"] = I(t, "credit"), ["status"] = S(t, "status")
		})));
	}

	JsonObject MailToClient()
	{
		var email = P("email") ?? "";
		if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw new ApiError("Invalid e-mail address");
		int type = Array.IndexOf(TypeNames, P("transactionType"));
		var t = Transaction(type, P("transactionId"), null);
		Console.WriteLine($"[MAIL to {email}] Receipt {S(t, "referenceNo")} of {S(t, "date")}: {S(t, "description")}, {S(t, "credit")} credits");
		return Ok(null, "Email sent");
	}
}
