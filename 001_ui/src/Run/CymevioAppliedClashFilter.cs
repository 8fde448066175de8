/*
 * Decides whether clashing element pairs fall between two groups of file/category selections. An
 * element uid is resolved to its document title and category through the shared GlobalData
 * dictionaries under one lock. A pair matches when one side fits Group1 and the other fits Group2,
 * in either order. The same file also holds a session manager, which keeps a session GUID and a
 * JWT in memory and in the Windows credential store, plus small ElementId helpers.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mime;
using Run;

namespace Run
{
	public sealed class CymevioAppliedClashFilter
	{
		/// <summary>
		/// Selections are normalized: nulls and blank file names are dropped, and each one is
		/// cloned, so later edits to the caller's objects do not reach the filter.
		/// </summary>
		public CymevioAppliedClashFilter(
			IEnumerable<CymevioFileCategorySelection> group1,
			IEnumerable<CymevioFileCategorySelection> group2)
		{
			Group1 = NormalizeSelections(group1);
			Group2 = NormalizeSelections(group2);
		}

		public IReadOnlyList<CymevioFileCategorySelection> Group1 { get; }
		public IReadOnlyList<CymevioFileCategorySelection> Group2 { get; }

		/// <summary>
		/// Both groups must be non-empty. FilterUidPairs treats a filter without selections as "no
		/// filtering".
		/// </summary>
		public bool HasSelections => Group1.Count > 0 && Group2.Count > 0;

		public CymevioAppliedClashFilter Clone()
        {
			// Going through the constructor re-clones every selection, so the copy shares no
			// HashSet with this instance.
			return new CymevioAppliedClashFilter(Group1, Group2);
        }

		public bool MatchesEitherGroup(string elementUid)
		{
			return MatchesGroup(elementUid, Group1) || MatchesGroup(elementUid, Group2);
		}

		/// <summary>
		/// &amp;&amp; binds tighter than ||, so this reads as (1 in G1 and 2 in G2) or (1 in G2 and
		/// 2 in G1). Example: element1 in file A, element2 in file B, Group1 {A}, Group2 {B}: the
		/// first branch matches, and swapping the uids still matches through the second branch.
		/// </summary>
		public bool MatchesPair(string element1Uid, string element2Uid)
		{
			return MatchesGroup(element1Uid, Group1) && MatchesGroup(element2Uid, Group2)
				|| MatchesGroup(element1Uid, Group2) && MatchesGroup(element2Uid, Group1);
		}

		public bool MatchesPair(Cymevio.Core.DTO.CymevioClashInfo clash)
		{
			if (clash == null)
            {
				return false;
            }
				

			// Uses the clash's own file and category names instead of looking up uids in
			// GlobalData.
			return MatchesGroup(clash.File1, clash.Category1, Group1)
				&& MatchesGroup(clash.File2, clash.Category2, Group2)
				|| MatchesGroup(clash.File1, clash.Category1, Group2)
				&& MatchesGroup(clash.File2, clash.Category2, Group1);
		}

		public static List<(string Element1Uid, string Element2Uid)> FilterUidPairs(
			IEnumerable<(string Element1Uid, string Element2Uid)> pairs,
			CymevioAppliedClashFilter filter)
		{
			if (pairs == null) return new List<(string Element1Uid, string Element2Uid)>();

			// Distinct compares both strings of each tuple with ordinal equality and keeps order,
			// so (a,b) and (b,a) both survive.
			var normalizedPairs = pairs.Distinct().ToList();
			// With a null filter or empty groups, every distinct pair is returned unfiltered.
			if (filter?.HasSelections != true)
				return normalizedPairs;

			return normalizedPairs
				.Where(pair => filter.MatchesPair(pair.Element1Uid, pair.Element2Uid))
				.ToList();
		}

		private static IReadOnlyList<CymevioFileCategorySelection> NormalizeSelections(
			IEnumerable<CymevioFileCategorySelection> selections)
		{
            return selections?
				.Where(selection => selection != null && !string.IsNullOrWhiteSpace(selection.FileName))
				.Select(selection => selection.Clone())
				.ToList()
				?? new List<CymevioFileCategorySelection>();
		}

		private static bool MatchesGroup(string elementUid, IReadOnlyList<CymevioFileCategorySelection> group)
		{
			if (string.IsNullOrWhiteSpace(elementUid))
				return false;

			string fileName = string.Empty;
			string categoryName = string.Empty;

			// Both lookups happen inside one lock on GlobalData.Gate. A uid missing from either
			// dictionary leaves an empty string, and an empty file name never matches.
			lock (GlobalData.Gate)
			{
				if (GlobalData.Documents.TryGetValue(elementUid, out Document matchingDocument))
					fileName = matchingDocument?.Title ?? string.Empty;

				if (GlobalData.Categories.TryGetValue(elementUid, out string matchingCategory))
					categoryName = matchingCategory ?? string.Empty;
			}

			return MatchesGroup(fileName, categoryName, group);
		}

		private static bool MatchesGroup(
			string fileName,
			string categoryName,
			IReadOnlyList<CymevioFileCategorySelection> group)
		{
			if (group == null || group.Count == 0 || string.IsNullOrWhiteSpace(fileName))
				return false;

			// Only the first selection whose FileName equals the file (case-insensitive) decides
			// the result; later selections for the same file are ignored.
			foreach (CymevioFileCategorySelection selection in group)
			{
				if (!string.Equals(selection.FileName, fileName, StringComparison.OrdinalIgnoreCase))
					continue;

                // Without a restriction any category passes. Because group entries are clones, the
                // set compares categories case-insensitively. A restricted selection whose source
                // set was null becomes empty and matches nothing.
                return !selection.HasCategoryRestriction || selection.SelectedSubCategories.Contains(categoryName ?? string.Empty);
            }

			return false;
		}
	}

	public sealed class CymevioFileCategorySelection
	{
		public string FileName { get; set; }
		public bool HasCategoryRestriction { get; set; }
		public HashSet<string> SelectedSubCategories { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		public CymevioFileCategorySelection Clone()
		{
			return new CymevioFileCategorySelection
			{
				FileName = FileName,
				HasCategoryRestriction = HasCategoryRestriction,
				SelectedSubCategories = new HashSet<string>(
					SelectedSubCategories ?? Enumerable.Empty<string>(),
					StringComparer.OrdinalIgnoreCase
				)
			};
		}
	}
	
	public class SessionManager
	{
		/// <summary>
		/// Fixed credential-store target name under which the JWT is saved, loaded and deleted.
		/// </summary>
		private const string SessionJwtCredentialTarget = "RevitSessionJwtToken";
		/// <summary>
		/// A token is reused only while its expiry lies more than 48 hours ahead.
		/// </summary>
		private static readonly TimeSpan SessionJwtMinimumReuseValidity = TimeSpan.FromHours(48);
		public static string SessionToken { get; private set; }
		public static string SessionJwtToken { get; private set; }

		/// <summary>
		/// With save false, any stored copy in the credential store is left unchanged.
		/// </summary>
		public static void SetSessionJwtToken(string token, bool save)
		{
			SessionJwtToken = token;
			if (save)
				SaveSessionJwtToken(token);
		}

		/// <summary>
		/// Checks the in-memory token first, then the stored one. If neither has enough validity
		/// left, both copies are cleared and false is returned.
		/// </summary>
		public static bool TryUseReusableSessionJwtToken()
		{
			if (IsSessionJwtTokenReusable(SessionJwtToken))
				return true;

			string storedToken = LoadStoredSessionJwtToken();
			if (IsSessionJwtTokenReusable(storedToken))
			{
				SessionJwtToken = storedToken;
				return true;
			}

			ClearSessionJwtToken();
			return false;
		}

		public static void ClearSessionJwtToken()
		{
			SessionJwtToken = null;
			DeleteStoredSessionJwtToken();
		}

		private static bool IsSessionJwtTokenReusable(string token)
		{
			if (string.IsNullOrWhiteSpace(token))
				return false;

			DateTimeOffset now = DateTimeOffset.UtcNow;
			if (!TryGetJwtUnixTimeClaim(token, "exp", out DateTimeOffset expiresAt))
				return false;

			if (expiresAt <= now)
				return false;

			// Strictly greater: a token expiring exactly 48 hours from now, or 30 hours from now,
			// is rejected.
			return expiresAt - now > SessionJwtMinimumReuseValidity;
		}

		private static bool TryGetJwtUnixTimeClaim(string token, string claimName, out DateTimeOffset value)
		{
			value = default;

			try
			{
				string[] parts = token.Split('.');
				if (parts.Length < 2)
					return false;

				// Converts the base64url payload segment to standard base64 and pads it to a
				// multiple of four. Example: length 10 gives remainder 2, so "==" is appended. A
				// remainder of 1 is left unpadded, so decoding throws and the catch returns false.
				string payload = parts[1].Replace('-', '+').Replace('_', '/');
				switch (payload.Length % 4)
				{
					case 2:
						payload += "==";
						break;
					case 3:
						payload += "=";
						break;
				}

				byte[] bytes = Convert.FromBase64String(payload);
				using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes));
				// The claim must be an integer number of Unix seconds; a missing, fractional or
				// string value gives false.
				if (!document.RootElement.TryGetProperty(claimName, out System.Text.Json.JsonElement claim)
					|| !claim.TryGetInt64(out long unixSeconds))
				{
					return false;
				}

				value = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
				return true;
			}
			catch
			{
				return false;
			}
		}

		private static string LoadStoredSessionJwtToken()
		{
			try
			{
				using (var credential = new CredentialManagement.Credential())
				{
					credential.Target = SessionJwtCredentialTarget;
					// A missing entry or any exception yields null.
					return credential.Load() ? credential.Password : null;
				}
			}
			catch
			{
				return null;
			}
		}

		private static void SaveSessionJwtToken(string token)
		{
			if (string.IsNullOrWhiteSpace(token)) return;

			try
			{
				using (var credential = new CredentialManagement.Credential())
				{
					credential.Target = SessionJwtCredentialTarget;
					// Deletes any existing entry before writing, then saves a generic credential
					// persisted for the local computer. Failures are logged through
					// InputOutput.Error, not thrown.
					credential.Delete();
					credential.Username = "SessionJwtToken";
					credential.Password = token;
					credential.Type = CredentialManagement.CredentialType.Generic;
					credential.PersistanceType = CredentialManagement.PersistanceType.LocalComputer;
					credential.Save();
				}
			}
			catch (Exception ex)
			{
				InputOutput.Error($"Failed to save session JWT token metadata: {ex.Message}");
			}
		}

		private static void DeleteStoredSessionJwtToken()
		{
			try
			{
				using (var credential = new CredentialManagement.Credential())
				{
					credential.Target = SessionJwtCredentialTarget;
					// Deletes only when an entry loads. Errors are swallowed, so clearing the
					// token never throws from here.
					if (credential.Load())
					{
						credential.Delete();
					}
				}
			}
			catch
			{
			}
		}

		public static void InitializeSession()
		{
			// Each call replaces the session token with a fresh random GUID.
			SessionToken = Guid.NewGuid().ToString();
		}
	}

	public static class ElementIdHelper
	{
		public static long GetIdValue(this ElementId elementId)
		{
			return elementId.Value;
		}

		public static bool TryParse(string text, out long id)
		{
			// On failure, id is left as 0.
			return long.TryParse(text, out id);
		}
	}
}
