// Stand-in for the account, legal-document and telemetry service: signed out, offline, legal documents read from local files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace PopsApi
{
	public class PopsApiWrapper : IDisposable
	{
		public delegate void LogCallback(string message);

		private const string kOffline = "The account service is offline";

		private LogCallback m_Log;

		private bool m_Disposed;

		// The remaining arguments configure the online service, which this stand-in never contacts.
		public PopsApiWrapper(string gameId, string gameVersion, string option1, string option2, string platform, string platformUserId, bool debug, bool useTelemetry, bool option3, LogCallback log, int option4, bool option5, bool option6)
		{
			m_Log = log;
			Log("offline for " + gameId + " " + gameVersion + " on " + platform + "; no account, telemetry is not sent");
		}

		// Legal documents live in <data root>/Legal/<type>/<title>/<language>.<extension>.
		private static string legalFolder
		{
			get
			{
				return Path.Combine(Application.persistentDataPath, "Legal");
			}
		}

		public void Dispose()
		{
			m_Disposed = true;
		}

		/// <summary>
		/// No token is ever kept in this stub, so this is always null, and AuthTokenRemove has
		/// nothing to remove.
		/// </summary>
		public string AuthTokenRetrieve()
		{
			return null;
		}

		public void AuthTokenRemove()
		{
		}

		public string AccountGuidRetrieve()
		{
			return null;
		}

		public IAsyncResult BeginAccountIsOnline()
		{
			// Always false in this stub; the service is never asked.
			return Run(() => false);
		}

		public bool EndAccountIsOnline(IAsyncResult result)
		{
			return End<bool>(result);
		}

		public IAsyncResult BeginAccountCreate(string email, string password, string option1, string countryCode, DateTime? dateOfBirth, string source, string option2, string gameId, string detail1, string detail2, string detail3, string detail4, string detail5, string detail6, string detail7, string detail8, string detail9, string detail10, string detail11, string detail12, string detail13, string detail14, bool newsletter, List<string> newsletterGames)
		{
			return Refuse<bool>("account creation is refused");
		}

		public bool EndAccountCreate(IAsyncResult result)
		{
			return End<bool>(result);
		}

		public IAsyncResult BeginAccountLogin(string username, string password)
		{
			return Refuse<bool>("sign-in is refused");
		}

		public bool EndAccountLogin(IAsyncResult result)
		{
			return End<bool>(result);
		}

		public IAsyncResult BeginAccountLoginWithAuthToken(string token)
		{
			return Refuse<bool>("sign-in is refused");
		}

		public bool EndAccountLoginWithAuthToken(IAsyncResult result)
		{
			return End<bool>(result);
		}

		public IAsyncResult BeginAccountLoginSteamTicket(string appId, string ticket)
		{
			return Refuse<bool>("sign-in is refused");
		}

		public bool EndAccountLoginSteamTicket(IAsyncResult result)
		{
			return End<bool>(result);
		}

		public IAsyncResult BeginAccountConnectAccountSteam(string appId, string ticket)
		{
			return Refuse<bool>("no account is signed in");
		}

		public bool EndAccountConnectAccountSteam(IAsyncResult result)
		{
			return End<bool>(result);
		}

		public IAsyncResult BeginAccountDisconnectAccountSteamTicket(string appId, string ticket)
		{
			return Refuse<bool>("no account is signed in");
		}

		public bool EndAccountDisconnectAccountSteamTicket(IAsyncResult result)
		{
			return End<bool>(result);
		}

		public IAsyncResult BeginAccountConnections()
		{
			return Refuse<ICollection<Connection>>("no account is signed in");
		}

		public ICollection<Connection> EndAccountConnections(IAsyncResult result)
		{
			return End<ICollection<Connection>>(result);
		}

		public IAsyncResult BeginAccountGetDetails()
		{
			return Refuse<AccountGetDetailsResult>("no account is signed in");
		}

		public AccountGetDetailsResult EndAccountGetDetails(IAsyncResult result)
		{
			return End<AccountGetDetailsResult>(result);
		}

		// Every (type, title) pair that has a folder of language files under the legal folder.
		public IAsyncResult BeginLegalGetDocumentsList()
		{
			// A missing legal folder gives an empty list, not an error.
			return Run<ICollection<LegalDocumentListEntry>>(() =>
			{
				List<LegalDocumentListEntry> entries = new List<LegalDocumentListEntry>();
				if (Directory.Exists(legalFolder))
				{
					foreach (string typeFolder in Directory.GetDirectories(legalFolder))
					{
						foreach (string titleFolder in Directory.GetDirectories(typeFolder))
						{
							if (Directory.GetFiles(titleFolder).Length > 0)
							{
								entries.Add(new LegalDocumentListEntry(Path.GetFileName(typeFolder), Path.GetFileName(titleFolder)));
							}
						}
					}
				}
				return entries;
			});
		}

		public ICollection<LegalDocumentListEntry> EndLegalGetDocumentsList(IAsyncResult result)
		{
			return End<ICollection<LegalDocumentListEntry>>(result);
		}

		// The document is the file itself, handed over as a file URL; one missing in that language fails with FileNotFoundException.
		public IAsyncResult BeginLegalGetDocument(string type, string title, string language)
		{
			return Run(() =>
			{
				string folder = Path.Combine(legalFolder, type, title);
				string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, language + ".*") : new string[0];
				if (files.Length == 0)
				{
					throw new FileNotFoundException("No " + type + " document \"" + title + "\" in language " + language, Path.Combine(folder, language));
				}
				Array.Sort(files, StringComparer.Ordinal);
				return new LegalDocument(type, title, new Uri(Path.GetFullPath(files[0])).AbsoluteUri);
			});
		}

		public LegalDocument EndLegalGetDocument(IAsyncResult result)
		{
			return End<LegalDocument>(result);
		}

		// Telemetry is offline: each event handed over is logged through the log callback and dropped; nothing is sent.
		public void SendTelemetry(string eventName, List<KeyValuePair<string, string>> keyValuePairs)
		{
			List<string> pairs = new List<string>();
			foreach (KeyValuePair<string, string> pair in keyValuePairs)
			{
				pairs.Add(pair.Key + "=" + pair.Value);
			}
			Log("telemetry " + eventName + " {" + string.Join(", ", pairs) + "} not sent (offline)");
		}

		public void SendTelemetryMulti(List<TelemetryEntry> entries)
		{
			foreach (TelemetryEntry entry in entries)
			{
				SendTelemetry(entry.eventName, new List<KeyValuePair<string, string>>(entry.keyValuePairs));
			}
		}

		private void Log(string message)
		{
			if (m_Log != null)
			{
				m_Log(message);
			}
		}

		/// <summary>
		/// Unlike the usual asynchronous Begin/End pattern, this runs the work at once on the
		/// caller's thread and returns an already completed task holding its result or exception.
		/// So each Begin call that uses it has finished before it returns, and End rethrows any
		/// stored exception directly. After Dispose, each such call fails with
		/// ObjectDisposedException.
		/// </summary>
		private IAsyncResult Run<T>(Func<T> work)
		{
			if (m_Disposed)
			{
				return Task.FromException<T>(new ObjectDisposedException(nameof(PopsApiWrapper)));
			}
			try
			{
				return Task.FromResult(work());
			}
			catch (Exception e)
			{
				return Task.FromException<T>(e);
			}
		}

		/// <summary>
		/// No request is made, unlike the online service: the Begin call logs the refusal, and the
		/// matching End call throws InvalidOperationException.
		/// </summary>
		private IAsyncResult Refuse<T>(string what)
		{
			Log(what + ": " + kOffline);
			return Task.FromException<T>(new InvalidOperationException(kOffline + ": " + what));
		}

		private static T End<T>(IAsyncResult result)
		{
			return ((Task<T>)result).GetAwaiter().GetResult();
		}

		// Signed out, so never filled: every field is empty.
		public struct AccountGetDetailsResult
		{
			public AccountData Account;
		}

		public struct AccountData
		{
			public string Email;
		}

		public class Connection
		{
			public string Universe;

			public string UserId;

			public string AccountId;
		}

		public class LegalDocumentListEntry
		{
			public LegalDocumentListEntry(string type, string title)
			{
				Type = type;
				Title = title;
			}

			public string Type { get; private set; }

			public string Title { get; private set; }
		}

		public class LegalDocument
		{
			public LegalDocument(string type, string title, string url)
			{
				Type = type;
				Title = title;
				Url = url;
			}

			public string Type { get; private set; }

			public string Title { get; private set; }

			public string Url { get; private set; }
		}

		public class TelemetryEntry
		{
			public TelemetryEntry(string eventName, List<KeyValuePair<string, string>> keyValuePairs)
			{
				this.eventName = eventName;
				this.keyValuePairs = keyValuePairs;
			}

			public string eventName;

			public ICollection<KeyValuePair<string, string>> keyValuePairs;
		}
	}
}
