using System.Threading.Tasks;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects.Config;
using Microsoft.Extensions.DependencyInjection;

namespace Elledex.Module.Controllers;

/// <summary>Bil-Teilnehmer, an den Azure-DevOps-Work-Items zugewiesen werden können.</summary>
public enum DevOpsAssignee { None, Sebastian, Dirk }

/// <summary>
/// Legt Azure-DevOps-Work-Items im Projekt <c>Elledex</c> an und fragt sie ab. Token wird per Azure CLI
/// (<c>az account get-access-token --resource 499b84ac-1321-427f-aa17-267ca6975798</c>)
/// geholt.
/// </summary>
public static class DevOpsWorkItemService {
	private const string Organization = "example-org";
	private const string Project = "Elledex";
	/// <summary>Markiert Work-Items, die aus Elledex angelegt wurden.</summary>
	private const string Tag = "Anlage aus Elledex";
	/// <summary>Azure-DevOps-Ressource-ID für Token, die von der Azure CLI geholt werden.</summary>
	private const string AzureDevOpsResourceId = "499b84ac-1321-427f-aa17-267ca6975798";
	/// <summary>
	/// One shared client serves every request; the token is set per request, not on the client.
	/// </summary>
	private static readonly HttpClient _http = new HttpClient();

	/// <summary>Liefert die Azure-DevOps-E-Mail für einen Bil-Teilnehmer (null = none).</summary>
	public static string? GetAssigneeEmail(DevOpsAssignee assignee) {
		return assignee switch {
			DevOpsAssignee.Sebastian => "developer.one@team.example",
			DevOpsAssignee.Dirk => "developer.two@team.example",
			_ => null,
		};
	}

	/// <summary>
	/// Liefert alle nutzbaren Git-Repos über alle Projekte der Organisation, Anzeigeformat
	/// <c>Projekt/Repo</c> (bzw. nur <c>Repo</c>, wenn der Repo-Name organisationsweit nur einmal vorkommt),
	/// sortiert nach Anzeigename. Deaktivierte Repos fallen raus.
	/// </summary>
	public static async Task<IReadOnlyList<DevOpsRepoInfo>> GetRepositoriesAsync() {
		string token = await GetTokenAsync();
		using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get,
			$"https://dev.azure.com/{Organization}/_apis/git/repositories?api-version=7.1");
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		using HttpResponseMessage response = await _http.SendAsync(request);
		string body = await response.Content.ReadAsStringAsync();
		if(!response.IsSuccessStatusCode)
			throw new InvalidOperationException($"Azure DevOps meldet {(int)response.StatusCode}: {body}");
		using JsonDocument doc = JsonDocument.Parse(body);
		List<(string Name, string Project, string ProjectId, string RepoId, string? DefaultBranch)> raw = new List<(string, string, string, string, string?)>();
		foreach(JsonElement repo in doc.RootElement.GetProperty("value").EnumerateArray()) {
			if(repo.TryGetProperty("isDisabled", out JsonElement disabled) && disabled.ValueKind == JsonValueKind.True) continue;
			JsonElement project = repo.GetProperty("project");
			// The default branch arrives as a full ref such as "refs/heads/main"; only the branch
			// name "main" is kept, and a repo without one gets null, which later prevents a branch
			// link.
			string? branch = repo.TryGetProperty("defaultBranch", out JsonElement b) ? b.GetString()?.Replace("refs/heads/", string.Empty) : null;
			raw.Add((repo.GetProperty("name").GetString()!, project.GetProperty("name").GetString()!,
				project.GetProperty("id").GetString()!, repo.GetProperty("id").GetString()!, branch));
		}
		// A repo name that occurs more than once across the organization gets its project as
		// prefix, so two repos named "Core" in projects A and B show as "A/Core" and "B/Core",
		// while a unique name stays bare. The count runs over all enabled repos, so the check is
		// quadratic in the repo count.
		return raw
			.Select(x => new DevOpsRepoInfo(x.Name, raw.Count(y => y.Name == x.Name) > 1 ? x.Project + "/" + x.Name : x.Name, x.ProjectId, x.RepoId, x.DefaultBranch))
			.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	/// <summary>DevOps-Datum im unveränderlichen Format <c>yyyy-MM-ddT12:00:00Z</c> (mittags UTC).</summary>
	private static string ToDevOpsDate(DateTime date) => $"{date:yyyy-MM-dd}T12:00:00Z";

	/// <summary>
	/// Legt ein Work-Item des angegebenen DevOps-Typs an (JSON-Patch-POST). <paramref name="descriptionHtml"/>
	/// (null = ohne) liegt als <c>System.Description</c> an, <paramref name="reproSteps"/> (null = ohne) als
	/// <c>Microsoft.VSTS.TCM.ReproSteps</c>. <paramref name="assignedTo"/> = Azure-DevOps-Login; leer ⇒ unzugewiesen.
	/// Ein <paramref name="repo"/> mit Default-Branch wird als Artefakt-Link auf diesen Branch verknüpft.
	/// Tag <c>Anlage aus Elledex</c> kommt automatisch dazu, eine <paramref name="version"/> als weiterer Tag und
	/// bei <paramref name="setFoundIn"/> auch nach <c>Microsoft.VSTS.Build.FoundIn</c>. Optionale Felder (Priority,
	/// Severity, FoundIn, Start, Fällig): lehnt DevOps die Anlage mit 400 ab, wird das Work-Item ohne sie erneut
	/// angelegt und das im Ergebnis vermerkt.
	/// </summary>
	public static async Task<DevOpsWorkItemResult> CreateAsync(string workItemType, string title, string? descriptionHtml, string? assignedTo = null, DevOpsRepoInfo? repo = null, int? priority = null, DateTime? startDate = null, DateTime? dueDate = null, string? severity = null, string? version = null, bool setFoundIn = false, string? reproSteps = null) {
		string url = $"https://dev.azure.com/{Organization}/{Uri.EscapeDataString(Project)}/_apis/wit/workitems/${Uri.EscapeDataString(workItemType)}?api-version=7.1";
		string token = await GetTokenAsync();

		List<object> patch = new List<object> {
			new { op = "add", path = "/fields/System.Title", value = title },
			new { op = "add", path = "/fields/System.Tags", value = string.IsNullOrEmpty(version) ? Tag : Tag + "; " + version },
		};
		if(descriptionHtml != null)
			patch.Add(new { op = "add", path = "/fields/System.Description", value = descriptionHtml });
		if(reproSteps != null)
			patch.Add(new { op = "add", path = "/fields/Microsoft.VSTS.TCM.ReproSteps", value = reproSteps });
		if(!string.IsNullOrWhiteSpace(assignedTo))
			patch.Add(new { op = "add", path = "/fields/System.AssignedTo", value = assignedTo.Trim() });
		// Optionale Felder: werden beim Wiederholungsversuch weggelassen.
		List<object> optional = new List<object>();
		if(priority.HasValue)
			optional.Add(new { op = "add", path = "/fields/Microsoft.VSTS.Common.Priority", value = priority.Value });
		if(!string.IsNullOrEmpty(severity))
			optional.Add(new { op = "add", path = "/fields/Microsoft.VSTS.Common.Severity", value = severity });
		if(setFoundIn && !string.IsNullOrEmpty(version))
			optional.Add(new { op = "add", path = "/fields/Microsoft.VSTS.Build.FoundIn", value = version });
		if(startDate.HasValue)
			optional.Add(new { op = "add", path = "/fields/Microsoft.VSTS.Scheduling.StartDate", value = ToDevOpsDate(startDate.Value) });
		if(dueDate.HasValue)
			optional.Add(new { op = "add", path = "/fields/Microsoft.VSTS.Scheduling.DueDate", value = ToDevOpsDate(dueDate.Value) });
		bool repoLinked = false;
		if(repo != null && !string.IsNullOrEmpty(repo.DefaultBranch)) {
			// Ref-Link auf den Default-Branch: ProjectId/RepoId/GB<Branch>
			string refUrl = $"vstfs:///Git/Ref/{repo.ProjectId}%2F{repo.RepoId}%2FGB{Uri.EscapeDataString(repo.DefaultBranch)}";
			// The link is part of the base patch, so it is also sent on the retry; repoLinked is
			// set before sending and only reaches the caller when creation succeeds.
			patch.Add(new { op = "add", path = "/relations/-", value = new { rel = "ArtifactLink", url = refUrl, attributes = new { name = "Branch" } } }); repoLinked = true;
		}

		bool optionalSkipped = false;
		IEnumerable<object> operations = patch.Concat(optional);
		(HttpResponseMessage response, string json) = await SendPatch(url, token, operations);
		// Only a 400 with at least one optional field triggers the retry; any other status, or a
		// 400 without optional fields, goes straight to the error below. The retry drops all
		// optional fields at once, not just the refused one, and the result reports this as
		// optionalSkipped.
		if(!response.IsSuccessStatusCode && optional.Count > 0 && response.StatusCode == HttpStatusCode.BadRequest) { // Ablehnung eines optionalen Feldes
			// The first response is disposed here because the variable is reassigned; the using
			// block below only disposes the response that is finally kept.
			response.Dispose(); optionalSkipped = true;
			(response, json) = await SendPatch(url, token, patch); // ohne optionale Felder
		}
		// On failure the message carries the body of the last attempt, which after a retry is the
		// response without optional fields.
		using(response) {
			if(!response.IsSuccessStatusCode)
				throw new InvalidOperationException($"Azure DevOps meldet {(int)response.StatusCode}: {json}");
			using JsonDocument doc = JsonDocument.Parse(json);
			int id = doc.RootElement.GetProperty("id").GetInt32();
			return new DevOpsWorkItemResult(id, GetUrl(id), repoLinked, optionalSkipped);
		}
	}

	private static async Task<(HttpResponseMessage Response, string Json)> SendPatch(string url, string token, IEnumerable<object> operations) {
		using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		request.Content = new StringContent(JsonSerializer.Serialize(operations), Encoding.UTF8, "application/json-patch+json");
		HttpResponseMessage response = await _http.SendAsync(request);
		string json = await response.Content.ReadAsStringAsync();
		return (response, json);
	}

	/// <summary>URL-Präfix der Work-Item-Seiten in diesem Projekt.</summary>
	public static string UrlPrefix => $"https://dev.azure.com/{Organization}/{Uri.EscapeDataString(Project)}/_workitems/edit/";

	/// <summary>Browser-URL eines Work-Items; direkt mit <see cref="UrlPrefix"/> abgleichbar.</summary>
	public static string GetUrl(int id) => UrlPrefix + id;
	/// <summary>Prüft, ob <paramref name="url"/> ein Link auf ein Work-Item in diesem Projekt ist.</summary>
	public static bool IsWorkItemUrl(string? url) => url != null && url.StartsWith(UrlPrefix, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Sucht vorhandene Work-Items im Projekt: mit Ticketnummer die Work-Items, deren Beschreibung sie enthält,
	/// sonst die mit genau diesem Titel. Liefert Titel und Status der ersten 50 Treffer.
	/// </summary>
	public static async Task<IReadOnlyList<DevOpsExistingItem>> FindExistingAsync(string? ticketNumber, string? title) {
		string token = await GetTokenAsync();
		// Without a ticket number the search falls back to an exact title match; a null title then
		// matches only an empty title. The ticket number is matched as a substring, so "123" also
		// finds descriptions that contain "1234".
		string ticketClause = string.IsNullOrWhiteSpace(ticketNumber)
			? $"[System.Title] = '{EscapeWiql(title ?? string.Empty)}'" : $"[System.Description] CONTAINS '{EscapeWiql(ticketNumber.Trim())}'";
		string wiql = $"SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] = '{Project}' AND {ticketClause} ORDER BY [System.Id]";
		using(HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, $"https://dev.azure.com/{Organization}/{Uri.EscapeDataString(Project)}/_apis/wit/wiql?api-version=7.1")) {
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			request.Content = new StringContent(JsonSerializer.Serialize(new { query = wiql }), Encoding.UTF8, "application/json");
			List<int> ids = new List<int>();
			using(HttpResponseMessage response = await _http.SendAsync(request)) {
				string body = await response.Content.ReadAsStringAsync();
				if(!response.IsSuccessStatusCode) throw new InvalidOperationException($"Azure DevOps meldet {(int)response.StatusCode}: {body}");
				using JsonDocument doc = JsonDocument.Parse(body);
				foreach(JsonElement item in doc.RootElement.GetProperty("workItems").EnumerateArray()) ids.Add(item.GetProperty("id").GetInt32());
			}
			List<DevOpsExistingItem> result = new List<DevOpsExistingItem>();
			// An empty hit list returns before the batch request, which would otherwise be sent
			// with an empty ids parameter.
			if(ids.Count == 0) return result;
			// Titel und Status der ersten 50 Treffer nachladen
			using HttpRequestMessage batch = new HttpRequestMessage(HttpMethod.Get,
				$"https://dev.azure.com/{Organization}/{Uri.EscapeDataString(Project)}/_apis/wit/workitems?ids={string.Join(",", ids.Take(50))}&fields=System.Title,System.State&api-version=7.1");
			batch.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			using(HttpResponseMessage response = await _http.SendAsync(batch)) {
				string body = await response.Content.ReadAsStringAsync();
				if(!response.IsSuccessStatusCode) throw new InvalidOperationException($"Azure DevOps meldet {(int)response.StatusCode}: {body}");
				using JsonDocument doc = JsonDocument.Parse(body);
				foreach(JsonElement item in doc.RootElement.GetProperty("value").EnumerateArray()) { JsonElement fields = item.GetProperty("fields"); int id = item.GetProperty("id").GetInt32(); result.Add(new DevOpsExistingItem(id, fields.GetProperty("System.Title").GetString(), fields.GetProperty("System.State").GetString())); }
			}
			return result;
		}
	}

	/// <summary>Läuft die Instanz unter einer internen Test- bzw. NFR-Lizenz?</summary>
	public static bool IsInternalLicense() => GlobalConfig.Instance.LicenseName.EqualsAny(
		StringComparison.InvariantCultureIgnoreCase, ["Pelnenix Software NFR (intern)", "Pelnenix Software GmbH & Co. KG (test)"]);

	/// <summary>
	/// Status eines Work-Items inkl. erfasstem Aufwand (<c>CompletedWork</c>) und, bei erledigten Work-Items,
	/// der Nachrichten verknüpfter Commits und Pull Requests (<c>$expand=relations</c>).
	/// </summary>
	public static async Task<DevOpsWorkItemStatus> GetStatusAsync(int id) {
		string token = await GetTokenAsync();
		JsonElement fields; double completedHours;
		using(JsonDocument item = await GetJsonAsync(token, $"https://dev.azure.com/{Organization}/{Uri.EscapeDataString(Project)}/_apis/wit/workitems/{id}?$expand=relations&api-version=7.1")) {
		// The fields element is only used inside this block, because it belongs to the document
		// that is disposed when the block ends.
		fields = item.RootElement.GetProperty("fields");
		// Genau der Wert des Work-Item-Feldes (Dezimalstunden) — keine eigene Summenbildung
		completedHours = fields.TryGetProperty("Microsoft.VSTS.Scheduling.CompletedWork", out JsonElement ch)
			&& ch.ValueKind == JsonValueKind.Number ? ch.GetDouble() : 0.0;
		DevOpsWorkItemStatus status = new DevOpsWorkItemStatus(id, Str(fields, "System.WorkItemType"),
			Str(fields, "System.State"), Str(fields, "System.Title"),
			Str(fields, "Microsoft.VSTS.Build.IntegrationBuild"),
			completedHours, new List<string>());
		// Commit-Nachrichten nur für erledigte Work-Items nachladen
		if(!status.IsDone || !item.RootElement.TryGetProperty("relations", out JsonElement relations)) return status;
		// The cast relies on the status having been built with a List<string> just above; messages
		// added here appear in the returned status.
		List<string> messages = (List<string>)status.CommitMessages;
		foreach(JsonElement relation in relations.EnumerateArray()) {
			if(relation.GetProperty("rel").GetString() != "ArtifactLink") continue; // Related/Tested by sind keine Commits
			string linkUrl = Uri.UnescapeDataString(relation.GetProperty("url").GetString() ?? string.Empty);
			if(linkUrl.StartsWith("vstfs:///Git/Commit/", StringComparison.OrdinalIgnoreCase)) {
				// After unescaping, the link holds project, repo and commit separated by "/";
				// anything that does not split into exactly three parts is skipped.
				string[] parts = linkUrl["vstfs:///Git/Commit/".Length..].Split('/');
				if(parts.Length == 3) await AddMessageAsync(parts[0], parts[1], parts[2], null);
			} else if(linkUrl.StartsWith("vstfs:///Git/PullRequestId/", StringComparison.OrdinalIgnoreCase)) {
				// PR-Verknüpfung: Nachricht des letzten Merge-Commits, sonst der PR-Titel
				string[] parts = linkUrl["vstfs:///Git/PullRequestId/".Length..].Split('/');
				if(parts.Length == 3) {
					// Errors while reading a pull request are swallowed so that one broken link
					// does not fail the whole status query.
					try {
						using(JsonDocument pr = await GetJsonAsync(token, $"https://dev.azure.com/{Organization}/{parts[0]}/_apis/git/repositories/{parts[1]}/pullrequests/{parts[2]}?api-version=7.1")) {
							string? title = pr.RootElement.GetProperty("title").GetString();
							if(pr.RootElement.TryGetProperty("lastMergeCommit", out JsonElement merge))
								await AddMessageAsync(parts[0], parts[1], merge.GetProperty("commitId").GetString()!, title);
							else if(title.IsNotEmptyOrWhiteSpace() && !messages.Contains(title)) messages.Add(title);
						}
					} catch { } // PR-Angaben sind nur Begleit-Info
				}
			}
		}
		return status;
		// Duplicates are removed after trimming, so the same commit reached directly and through a
		// pull request adds its message only once. A failed fetch keeps the fallback, which for
		// pull requests is the PR title and for direct commit links is null, adding nothing.
		async Task AddMessageAsync(string projectId, string repoId, string commitId, string? fallback) { // komplette Commit-Nachricht, sonst die Vorgabe
			string? message = fallback;
			try {
				using(JsonDocument commit = await GetJsonAsync(token, $"https://dev.azure.com/{Organization}/{projectId}/_apis/git/repositories/{repoId}/commits/{commitId}?api-version=7.1"))
					message = commit.RootElement.GetProperty("comment").GetString();
			} catch { } // Begleit-Text — bei Abruffehler die Vorgabe behalten
			if(message.IsNotEmptyOrWhiteSpace() && !messages.Contains(message!.Trim())) messages.Add(message.Trim());
		}
		}
	}


	/// <summary>Liest den Tester aus den Work-Item-Kommentaren (neueste zuerst, Zeile <c>Tester: ...</c>).</summary>
	public static async Task<string?> GetTesterAsync(int id) {
		string token = await GetTokenAsync();
		using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"https://dev.azure.com/{Organization}/{Uri.EscapeDataString(Project)}/_apis/wit/workItems/{id}/comments?order=desc&api-version=7.1-preview.4");
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		using HttpResponseMessage response = await _http.SendAsync(request);
		string body = await response.Content.ReadAsStringAsync();
		if(!response.IsSuccessStatusCode) throw new InvalidOperationException($"Azure DevOps meldet {(int)response.StatusCode}: {body}");
		using JsonDocument doc = JsonDocument.Parse(body);
		// Comments are requested newest first, so the first "Tester:" line found wins and older
		// entries are ignored.
		foreach(JsonElement comment in doc.RootElement.GetProperty("comments").EnumerateArray()) {
			string? html = comment.TryGetProperty("text", out JsonElement text) ? text.GetString() : null;
			html ??= string.Empty;
			// Line-break, paragraph, div and list-item tags become newlines, all other tags spaces,
			// before decoding, so text from adjacent elements does not merge into one word; the
			// capture then runs to the end of the line.
			string plain = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<(br|/?p|/?div|/?li)\\b[^>]*>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", " "));
			Match match = Regex.Match(plain, "Tester:\\s*([^\\r\\n]+)", RegexOptions.IgnoreCase);
			if(match.Success) return match.Groups[1].Value.Trim();
		}
		return null;
	}

	/// <summary>
	/// Single quotes are doubled, the quoting rule for WIQL string literals; "O'Brien" becomes
	/// "O''Brien".
	/// </summary>
	internal static string EscapeWiql(string s) => s.Replace("'", "''");

	/// <summary>Azure-DevOps-GET, Antwort als geparstes JSON (Aufrufer disposed das Dokument).</summary>
	private static async Task<JsonDocument> GetJsonAsync(string token, string url) {
		using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		using HttpResponseMessage response = await _http.SendAsync(request);
		string body = await response.Content.ReadAsStringAsync();
		if(!response.IsSuccessStatusCode) throw new InvalidOperationException($"Azure DevOps meldet {(int)response.StatusCode}: {body}");
		return JsonDocument.Parse(body);
	}

	private static string? Str(JsonElement fields, string name)
		=> fields.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	internal static async Task<string> GetTokenAsync() {
		ProcessStartInfo startInfo = new ProcessStartInfo {
			FileName = "cmd.exe",
			Arguments = $"/c az account get-access-token --resource {AzureDevOpsResourceId} --query accessToken -o tsv",
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true,
		};
		using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Azure CLI konnte nicht gestartet werden.");
		// Both streams are read before waiting for exit, so a full output or error pipe cannot
		// block the CLI process and stall the wait.
		Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
		Task<string> errorTask = process.StandardError.ReadToEndAsync();
		await process.WaitForExitAsync();
		string token = (await outputTask).Trim();
		// A zero exit code with empty output also counts as failure; only then is the error stream
		// awaited and shown to the user.
		if(process.ExitCode != 0 || token.Length == 0) {
			string error = await errorTask;
			throw new InvalidOperationException("Kein Azure-DevOps-Token von der Azure CLI erhalten (installiert und mit `az login` angemeldet?)." + Environment.NewLine + error.Trim());
		}
		return token;
	}
}
