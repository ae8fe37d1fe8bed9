/*
 * A Unity singleton component that fronts a publishing-services API wrapper for two jobs: account
 * sign-in with legal-document consent, and gameplay telemetry. Public account calls check an
 * enabled flag, then start coroutines that poll the wrapper's Begin/End async pairs once per frame
 * and report an AccountActionResult to an optional callback. Successful logins also cache the
 * account's connections and details and raise EventLoginChanged. Awake builds the wrapper and
 * starts loading legal documents, and it switches off telemetry and account features if
 * construction throws. Telemetry goes out at once with Send or is queued with Buffer and flushed
 * by Push, but nothing is transmitted until BeginTelemetry has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BuffPanel;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using PopsApi;
using UnityEngine;

/// <summary>
/// Coroutines are started on this component, so they stop if it is destroyed or its GameObject is
/// deactivated; pending callbacks then never fire.
/// </summary>
public class PopsManager : Singleton<PopsManager>
{
	/// <summary>
	/// Returns the cached flag without querying the service. PollAccountIsOnline, the three login
	/// coroutines and Logout update it, and AuthTokenRetrieve clears it when it gets a null token.
	/// </summary>
	public bool LoggedIn
	{
		get
		{
			return this.m_CachedLoggedIn;
		}
	}

	/// <summary>
	/// Holds the default struct value when no login has succeeded, after a failed login, or when
	/// the details fetch threw.
	/// </summary>
	public PopsApiWrapper.AccountGetDetailsResult AccountDetails
	{
		get
		{
			return this.m_CachedAccountDetails;
		}
	}

	/// <summary>
	/// Raised after a successful password, token or platform-ticket login, once both caches are
	/// filled, and by every enabled Logout. It is not raised by failed logins or by
	/// PollAccountIsOnline, even when that flips LoggedIn.
	/// </summary>
	public event PopsManager.OnLoginChangedHandler EventLoginChanged;

	private void InitializePopsAccount()
	{
		this.m_AccountEnabled = true;
	}

	private void DisableAccount()
	{
		this.m_AccountEnabled = false;
	}

	/// <summary>
	/// When accounts are disabled, the callback runs synchronously with a failure message.
	/// Otherwise it runs frames later from the coroutine. CreateAccount, LogInWithAuthToken and
	/// Login follow the same pattern.
	/// </summary>
	public void PollAccountIsOnline(Action<PopsManager.AccountActionResult> callback)
	{
		if (!this.m_AccountEnabled)
		{
			if (callback != null)
			{
				callback(new PopsManager.AccountActionResult(false, "Paradox account services currently unavailable"));
			}
			return;
		}
		base.StartCoroutine(this.PollAccountIsOnlineCoroutine(callback));
	}

	/// <summary>
	/// Only reports the outcome; it does not log in or touch any cached account state.
	/// </summary>
	public void CreateAccount(string email, string password, DateTime birth, string countryCode, bool newsletter, Action<PopsManager.AccountActionResult> callback)
	{
		if (!this.m_AccountEnabled)
		{
			if (callback != null)
			{
				callback(new PopsManager.AccountActionResult(false, "Paradox account services currently unavailable"));
			}
			return;
		}
		base.StartCoroutine(this.CreateAccountCoroutine(email, password, birth, countryCode, newsletter, callback));
	}

	public void LogInWithAuthToken(string token, Action<PopsManager.AccountActionResult> callback)
	{
		if (!this.m_AccountEnabled)
		{
			if (callback != null)
			{
				callback(new PopsManager.AccountActionResult(false, "Paradox account services currently unavailable"));
			}
			return;
		}
		base.StartCoroutine(this.LoginWithAuthTokenCoroutine(token, callback));
	}

	public void Login(string username, string password, Action<PopsManager.AccountActionResult> callback)
	{
		if (!this.m_AccountEnabled)
		{
			if (callback != null)
			{
				callback(new PopsManager.AccountActionResult(false, "Paradox account services currently unavailable"));
			}
			return;
		}
		base.StartCoroutine(this.LoginCoroutine(username, password, callback));
	}

	/// <summary>
	/// Clears local login state at once without waiting on the service. The event is raised even if
	/// the user was already logged out.
	/// </summary>
	public void Logout()
	{
		if (!this.m_AccountEnabled)
		{
			return;
		}
		this.m_CachedLoggedIn = false;
		this.m_PopsApiWrapper.AuthTokenRemove();
		// The saved credential entries are deleted only if the settings file is currently loaded.
		SettingsFile settingsFile = GameSettings.FindSettingsFileByName(Settings.gameSettingsFile);
		if (settingsFile != null)
		{
			settingsFile.DeleteEntry(Settings.pdx_acc_nm);
			settingsFile.DeleteEntry(Settings.pdx_acc_ps);
		}
		if (this.EventLoginChanged != null)
		{
			this.EventLoginChanged();
		}
	}

	/// <summary>
	/// Callers must handle two "no token" results: an empty string when accounts are disabled, and
	/// null when the wrapper throws or has no token. Only the null case clears the cached login
	/// flag.
	/// </summary>
	public string AuthTokenRetrieve()
	{
		if (!this.m_AccountEnabled)
		{
			return string.Empty;
		}
		string text;
		try
		{
			text = this.m_PopsApiWrapper.AuthTokenRetrieve();
		}
		catch
		{
			text = null;
		}
		if (text == null)
		{
			this.m_CachedLoggedIn = false;
		}
		return text;
	}

	/// <summary>
	/// The Begin call returns an IAsyncResult that is polled once per frame. The End call surfaces
	/// any service error as an exception, whose message becomes StatusMessage while success stays
	/// false.
	/// </summary>
	private IEnumerator PollAccountIsOnlineCoroutine(Action<PopsManager.AccountActionResult> callback)
	{
		IAsyncResult asyncResult = this.m_PopsApiWrapper.BeginAccountIsOnline();
		while (!asyncResult.IsCompleted)
		{
			yield return null;
		}
		bool success = false;
		string empty = string.Empty;
		try
		{
			success = this.m_PopsApiWrapper.EndAccountIsOnline(asyncResult);
		}
		catch (Exception ex)
		{
			empty = ex.Message;
		}
		// Stored even after an exception, so a failed poll marks the user as logged out.
		this.m_CachedLoggedIn = success;
		if (callback != null)
		{
			callback(new PopsManager.AccountActionResult(success, empty));
		}
		yield break;
	}

	private IEnumerator CreateAccountCoroutine(string email, string password, DateTime birth, string countryCode, bool newsletter, Action<PopsManager.AccountActionResult> callback)
	{
		// The many nulls leave optional profile fields unset. The product list is sent only when
		// the newsletter is chosen and is null otherwise.
		IAsyncResult asyncResult = this.m_PopsApiWrapper.BeginAccountCreate(email, password, (string)null, countryCode, new DateTime?(birth), "Cities Main menu", (string)null, "cities_skylines", (string)null, (string)null, (string)null, (string)null, (string)null, (string)null, (string)null, (string)null, (string)null, (string)null, (string)null, (string)null, (string)null, (string)null, newsletter, (!newsletter) ? null : new List<string>
		{
			"Cities: Skylines"
		});
		while (!asyncResult.IsCompleted)
		{
			yield return null;
		}
		bool success = false;
		string empty = string.Empty;
		try
		{
			success = this.m_PopsApiWrapper.EndAccountCreate(asyncResult);
		}
		catch (Exception ex)
		{
			empty = ex.Message;
		}
		if (callback != null)
		{
			callback(new PopsManager.AccountActionResult(success, empty));
		}
		yield break;
	}

	private IEnumerator LoginWithAuthTokenCoroutine(string token, Action<PopsManager.AccountActionResult> callback)
	{
		IAsyncResult asyncResult = this.m_PopsApiWrapper.BeginAccountLoginWithAuthToken(token);
		while (!asyncResult.IsCompleted)
		{
			yield return null;
		}
		bool success = false;
		string empty = string.Empty;
		try
		{
			success = this.m_PopsApiWrapper.EndAccountLoginWithAuthToken(asyncResult);
		}
		catch (Exception ex)
		{
			empty = ex.Message;
		}
		// Set before the caches are fetched, so LoggedIn is already true while connections and
		// details are still loading.
		this.m_CachedLoggedIn = success;
		if (success)
		{
			// Yielding a started coroutine waits for it to finish, so connections are fetched
			// first, then details, and only then is the event raised and the callback run.
			yield return base.StartCoroutine(this.CacheConnectionsCoroutine());
			yield return base.StartCoroutine(this.CacheAccountDetailsCoroutine());
		}
		else
		{
			// A failed login drops any cached data from an earlier account, so no stale
			// connections or details survive.
			this.m_CachedConnections = null;
			this.m_CachedAccountDetails = default(PopsApiWrapper.AccountGetDetailsResult);
		}
		if (success && this.EventLoginChanged != null)
		{
			this.EventLoginChanged();
		}
		if (callback != null)
		{
			callback(new PopsManager.AccountActionResult(success, empty));
		}
		yield break;
	}

	private IEnumerator LoginCoroutine(string username, string password, Action<PopsManager.AccountActionResult> callback)
	{
		bool success = false;
		string statusMessage = string.Empty;
		// Blank credentials never reach the service; they fail at once with a fixed message and
		// clear the caches as any failure does.
		if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
		{
			IAsyncResult asyncResult = this.m_PopsApiWrapper.BeginAccountLogin(username, password);
			while (!asyncResult.IsCompleted)
			{
				yield return null;
			}
			try
			{
				success = this.m_PopsApiWrapper.EndAccountLogin(asyncResult);
			}
			catch (Exception ex)
			{
				statusMessage = ex.Message;
			}
		}
		else
		{
			statusMessage = "Wrong username or password";
		}
		this.m_CachedLoggedIn = success;
		if (success)
		{
			yield return base.StartCoroutine(this.CacheConnectionsCoroutine());
			yield return base.StartCoroutine(this.CacheAccountDetailsCoroutine());
		}
		else
		{
			this.m_CachedConnections = null;
			this.m_CachedAccountDetails = default(PopsApiWrapper.AccountGetDetailsResult);
		}
		if (success && this.EventLoginChanged != null)
		{
			this.EventLoginChanged();
		}
		if (callback != null)
		{
			callback(new PopsManager.AccountActionResult(success, statusMessage));
		}
		yield break;
	}

	/// <summary>
	/// Any failure is logged and leaves the cache null, which makes IsAccountSteamConnected return
	/// false.
	/// </summary>
	private IEnumerator CacheConnectionsCoroutine()
	{
		IAsyncResult asyncResult = this.m_PopsApiWrapper.BeginAccountConnections();
		while (!asyncResult.IsCompleted)
		{
			yield return null;
		}
		try
		{
			this.m_CachedConnections = this.m_PopsApiWrapper.EndAccountConnections(asyncResult);
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to fetch account connections: " + ex);
			this.m_CachedConnections = null;
		}
		yield break;
	}

	/// <summary>
	/// Fetches the account details the same way and resets them to the default value if the fetch
	/// throws.
	/// </summary>
	private IEnumerator CacheAccountDetailsCoroutine()
	{
		IAsyncResult asyncResult = this.m_PopsApiWrapper.BeginAccountGetDetails();
		while (!asyncResult.IsCompleted)
		{
			yield return null;
		}
		try
		{
			this.m_CachedAccountDetails = this.m_PopsApiWrapper.EndAccountGetDetails(asyncResult);
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to fetch account details: " + ex);
			this.m_CachedAccountDetails = default(PopsApiWrapper.AccountGetDetailsResult);
		}
		yield break;
	}

	/// <summary>
	/// Works only from cached data, with no network call. It returns true only if the user is
	/// logged in and some cached connection has universe "steam", the current platform user ID as a
	/// string, and the wrapper's stored account GUID. The GUID is re-read for each connection
	/// checked.
	/// </summary>
	public bool IsAccountSteamConnected()
	{
		if (this.m_CachedConnections != null && this.m_CachedLoggedIn)
		{
			foreach (PopsApiWrapper.Connection connection in this.m_CachedConnections)
			{
				if (connection.Universe == "steam" && connection.UserId == PlatformService.userID.ToString() && connection.AccountId == this.m_PopsApiWrapper.AccountGuidRetrieve())
				{
					return true;
				}
			}
		}
		return false;
	}

	public void ConnectSteamAccount(Action<PopsManager.AccountActionResult> callback)
	{
		base.StartCoroutine(this.ConnectSteamAccountCoroutine(callback));
	}

	/// <summary>
	/// First waits for a platform session ticket. The status message starts as the ticket result's
	/// name, so a failed ticket reports that name with success false. On OK, the app ID and ticket
	/// go to the service. Cached connections are not refreshed here.
	/// </summary>
	private IEnumerator ConnectSteamAccountCoroutine(Action<PopsManager.AccountActionResult> callback)
	{
		SteamTicketRequestHandle request = new SteamTicketRequestHandle();
		while (!request.finished)
		{
			yield return null;
		}
		bool success = false;
		string statusMessage = request.result.ToString();
		if (request.result == Result.OK)
		{
			IAsyncResult asyncResult = this.m_PopsApiWrapper.BeginAccountConnectAccountSteam(PlatformService.appID.ToString(), request.ticket);
			while (!asyncResult.IsCompleted)
			{
				yield return null;
			}
			try
			{
				success = this.m_PopsApiWrapper.EndAccountConnectAccountSteam(asyncResult);
			}
			catch (Exception ex)
			{
				statusMessage = ex.Message;
			}
		}
		if (callback != null)
		{
			callback(new PopsManager.AccountActionResult(success, statusMessage));
		}
		yield break;
	}

	public void DisconnectSteamAccount(Action<PopsManager.AccountActionResult> callback)
	{
		base.StartCoroutine(this.DisconnectSteamAccountCoroutine(callback));
	}

	/// <summary>
	/// Mirrors the connect flow but calls the disconnect endpoint. The cached connections are
	/// likewise left as they were.
	/// </summary>
	private IEnumerator DisconnectSteamAccountCoroutine(Action<PopsManager.AccountActionResult> callback)
	{
		SteamTicketRequestHandle request = new SteamTicketRequestHandle();
		while (!request.finished)
		{
			yield return null;
		}
		bool success = false;
		string statusMessage = request.result.ToString();
		if (request.result == Result.OK)
		{
			IAsyncResult asyncResult = this.m_PopsApiWrapper.BeginAccountDisconnectAccountSteamTicket(PlatformService.appID.ToString(), request.ticket);
			while (!asyncResult.IsCompleted)
			{
				yield return null;
			}
			try
			{
				success = this.m_PopsApiWrapper.EndAccountDisconnectAccountSteamTicket(asyncResult);
			}
			catch (Exception ex)
			{
				statusMessage = ex.Message;
			}
		}
		if (callback != null)
		{
			callback(new PopsManager.AccountActionResult(success, statusMessage));
		}
		yield break;
	}

	public void LoginWithSteamToken(Action<PopsManager.AccountActionResult> callback)
	{
		base.StartCoroutine(this.LoginWithSteamTokenCoroutine(callback));
	}

	/// <summary>
	/// Unlike the other login paths, this fills the caches before LoggedIn is updated. A failed
	/// ticket leaves all cached account state and LoggedIn untouched.
	/// </summary>
	private IEnumerator LoginWithSteamTokenCoroutine(Action<PopsManager.AccountActionResult> callback)
	{
		SteamTicketRequestHandle request = new SteamTicketRequestHandle();
		while (!request.finished)
		{
			yield return null;
		}
		bool success = false;
		string statusMessage = request.result.ToString();
		if (request.result == Result.OK)
		{
			IAsyncResult asyncResult = this.m_PopsApiWrapper.BeginAccountLoginSteamTicket(PlatformService.appID.ToString(), request.ticket);
			while (!asyncResult.IsCompleted)
			{
				yield return null;
			}
			try
			{
				success = this.m_PopsApiWrapper.EndAccountLoginSteamTicket(asyncResult);
			}
			catch (Exception ex)
			{
				statusMessage = ex.Message;
			}
			if (success)
			{
				yield return base.StartCoroutine(this.CacheConnectionsCoroutine());
				yield return base.StartCoroutine(this.CacheAccountDetailsCoroutine());
			}
			else
			{
				this.m_CachedConnections = null;
				this.m_CachedAccountDetails = default(PopsApiWrapper.AccountGetDetailsResult);
			}
			// Until this line, LoggedIn still holds its value from before the attempt, including
			// while the caches load.
			this.m_CachedLoggedIn = success;
			if (success && this.EventLoginChanged != null)
			{
				this.EventLoginChanged();
			}
		}
		if (callback != null)
		{
			callback(new PopsManager.AccountActionResult(success, statusMessage));
		}
		yield break;
	}

	/// <summary>
	/// Falls back to the built-in default until a privacy document has loaded. A later reload never
	/// clears the stored URL, so the last loaded one persists.
	/// </summary>
	public string PrivacyURL
	{
		get
		{
			if (!string.IsNullOrEmpty(this.m_PrivacyUrl))
			{
				return this.m_PrivacyUrl;
			}
			return PopsManager.kPdxPrivacyDefault;
		}
	}

	public string TermsOfUseURL
	{
		get
		{
			if (!string.IsNullOrEmpty(this.m_TermsOfUseUrl))
			{
				return this.m_TermsOfUseUrl;
			}
			return PopsManager.kPdxTermsOfUseDefault;
		}
	}

	/// <summary>
	/// False from the start of each ReloadLegalAgreements call until its coroutine assigns the
	/// sorted list.
	/// </summary>
	public bool LegalDocumentsReady
	{
		get
		{
			return this.m_RequiredLegalDocuments != null;
		}
	}

	/// <summary>
	/// Returns a fresh array copy, so callers cannot change the pending list. It returns an empty
	/// array while loading, for example a list of 3 documents yields a new 3-element array.
	/// </summary>
	public PopsApiWrapper.LegalDocument[] UnreadLegalDocuments
	{
		get
		{
			if (this.LegalDocumentsReady)
			{
				PopsApiWrapper.LegalDocument[] array = new PopsApiWrapper.LegalDocument[this.m_RequiredLegalDocuments.Count];
				int num = 0;
				foreach (PopsApiWrapper.LegalDocument legalDocument in this.m_RequiredLegalDocuments)
				{
					array[num] = legalDocument;
					num++;
				}
				return array;
			}
			return new PopsApiWrapper.LegalDocument[0];
		}
	}

	/// <summary>
	/// The flags are initialised before the wrapper is built because its constructor reads
	/// m_UseTelemetry. If construction throws, the wrapper stays null and both features are
	/// disabled. The legal-document reload starts in either case and is handed the wrapper as it
	/// stands.
	/// </summary>
	private void Awake()
	{
		this.InitializePopsTelemetry();
		this.InitializePopsAccount();
		try
		{
			this.m_PopsApiWrapper = new PopsApiWrapper("cities_v2", BuildConfig.applicationVersion, null, null, PlatformService.platformType.ToString().ToLower(), PlatformService.userID.ToString(), Debug.isDebugBuild, this.m_UseTelemetry, true, new PopsApiWrapper.LogCallback(this.LogCallback), 3, false, false);
		}
		catch (Exception ex)
		{
			Debug.LogError("Failed to initialize Paradox Online Publishing Services handle: " + ex);
			this.m_PopsApiWrapper = null;
			this.DisableTelemetry();
			this.DisableAccount();
		}
		this.ReloadLegalAgreements();
	}

	private void LogCallback(string message)
	{
		Debug.Log(StringUtils.SafeFormat("PopsApi: {0}", new object[]
		{
			message
		}));
	}

	/// <summary>
	/// OnEnable and OnDisable add and remove the same handlers in pairs. A locale change therefore
	/// both restarts the legal-document load and, through OnLocaleChanged, sends a language event.
	/// </summary>
	private void OnEnable()
	{
		this.RegisterTelemetryEvents();
		LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(this.ReloadLegalAgreements);
	}

	private void OnDisable()
	{
		this.UnRegisterTelemetryEvents();
		LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(this.ReloadLegalAgreements);
	}

	/// <summary>
	/// Flags are cleared first, so account and telemetry calls made after quitting return early or
	/// drop their data. A failed Dispose is logged, and the wrapper is nulled either way.
	/// </summary>
	private void OnApplicationQuit()
	{
		this.DisableAccount();
		this.DisableTelemetry();
		try
		{
			if (this.m_PopsApiWrapper != null)
			{
				this.m_PopsApiWrapper.Dispose();
			}
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
		this.m_PopsApiWrapper = null;
	}

	/// <summary>
	/// Nulling the list first makes LegalDocumentsReady false during the reload. Overlapping calls
	/// each run their own coroutine, and whichever finishes last sets the list.
	/// </summary>
	public void ReloadLegalAgreements()
	{
		this.m_RequiredLegalDocuments = null;
		base.StartCoroutine(this.ReloadLegalAgreementsCoroutine());
	}

	private IEnumerator ReloadLegalAgreementsCoroutine()
	{
		// The loader works in two phases: it fetches the entry list, then the documents for those
		// entries.
		LegalDocumentLoader loader = new LegalDocumentLoader(this.m_PopsApiWrapper);
		yield return base.StartCoroutine(loader.LoadDocumentList());
		List<PopsApiWrapper.LegalDocumentListEntry> entries = new List<PopsApiWrapper.LegalDocumentListEntry>();
		foreach (PopsApiWrapper.LegalDocumentListEntry item in loader.documentEntries)
		{
			entries.Add(item);
		}
		yield return base.StartCoroutine(loader.LoadDocuments(entries.ToArray()));
		List<PopsApiWrapper.LegalDocument> unreadDocuments = new List<PopsApiWrapper.LegalDocument>();
		// Privacy and terms-of-use entries update their URLs whether or not they were agreed. Any
		// entry that has not been agreed and did load is queued for the user, and entries that
		// failed to load are skipped.
		foreach (PopsApiWrapper.LegalDocumentListEntry document in loader.documentEntries)
		{
			if (document.Type == "privacy")
			{
				PopsApiWrapper.LegalDocument legalDocument;
				if (loader.TryGetLoadedDocument(document, out legalDocument))
				{
					this.m_PrivacyUrl = legalDocument.Url;
				}
			}
			else if (document.Type == "terms-of-use")
			{
				PopsApiWrapper.LegalDocument legalDocument2;
				if (loader.TryGetLoadedDocument(document, out legalDocument2))
				{
					this.m_TermsOfUseUrl = legalDocument2.Url;
				}
			}
			PopsApiWrapper.LegalDocument item2;
			if (!this.IsDocumentAgreed(document) && loader.TryGetLoadedDocument(document, out item2))
			{
				unreadDocuments.Add(item2);
			}
		}
		this.m_RequiredLegalDocuments = this.SortDocuments(unreadDocuments);
		yield break;
	}

	/// <summary>
	/// Groups documents in a fixed order: notices, privacy, terms-of-use, then every other type,
	/// each group keeping its input order. For example, [terms-of-use A, other B, notice C, privacy
	/// D] becomes [C, D, A, B].
	/// </summary>
	private List<PopsApiWrapper.LegalDocument> SortDocuments(List<PopsApiWrapper.LegalDocument> documents)
	{
		List<PopsApiWrapper.LegalDocument> list = new List<PopsApiWrapper.LegalDocument>();
		foreach (PopsApiWrapper.LegalDocument legalDocument in documents)
		{
			if (legalDocument.Type == "notice")
			{
				list.Add(legalDocument);
			}
		}
		foreach (PopsApiWrapper.LegalDocument legalDocument2 in documents)
		{
			if (legalDocument2.Type == "privacy")
			{
				list.Add(legalDocument2);
			}
		}
		foreach (PopsApiWrapper.LegalDocument legalDocument3 in documents)
		{
			if (legalDocument3.Type == "terms-of-use")
			{
				list.Add(legalDocument3);
			}
		}
		foreach (PopsApiWrapper.LegalDocument legalDocument4 in documents)
		{
			if (legalDocument4.Type != "notice" && legalDocument4.Type != "privacy" && legalDocument4.Type != "terms-of-use")
			{
				list.Add(legalDocument4);
			}
		}
		return list;
	}

	/// <summary>
	/// Consent is keyed "legal.&lt;Type&gt;.&lt;Title&gt;" in the colossal settings with a default
	/// of false. A changed title gives a new key, so that document is asked for again. SavedBool
	/// converts implicitly to its value.
	/// </summary>
	private bool IsDocumentAgreed(PopsApiWrapper.LegalDocumentListEntry document)
	{
		SavedBool savedBool = new SavedBool("legal." + document.Type + "." + document.Title, Settings.colossal, false);
		return savedBool;
	}

	/// <summary>
	/// Writing true saves consent under the same key that IsDocumentAgreed reads. If the list is
	/// still loading, the running reload will skip the document anyway. Remove relies on
	/// LegalDocument equality to find the entry.
	/// </summary>
	public void OnLegalDocumentAgreed(PopsApiWrapper.LegalDocument document)
	{
		SavedBool savedBool = new SavedBool("legal." + document.Type + "." + document.Title, Settings.colossal) {
			value = true
		};
		if (this.m_RequiredLegalDocuments != null)
		{
			this.m_RequiredLegalDocuments.Remove(document);
		}
	}

	/// <summary>
	/// m_Debug starts false and nothing here sets it, so the debug logging paths stay off by
	/// default.
	/// </summary>
	private void InitializePopsTelemetry()
	{
		this.m_ShortcutsUsed = new HashSet<string>();
		this.m_EntryBuffer = new List<PopsApiWrapper.TelemetryEntry>();
		this.m_UseTelemetry = true;
		this.m_Debug = false;
	}

	private void DisableTelemetry()
	{
		this.m_UseTelemetry = false;
	}

	/// <summary>
	/// Runs at most once per session, and only if telemetry is enabled. Until it runs, Send drops
	/// events, and Push discards whatever was buffered.
	/// </summary>
	public void BeginTelemetry()
	{
		if (this.m_UseTelemetry && !this.m_TelemetryStarted)
		{
			this.m_TelemetryStarted = true;
			this.SendStartupEvents();
		}
	}

	/// <summary>
	/// Debug logging happens even when telemetry is off or not yet started.
	/// </summary>
	public void Send(PopsApiWrapper.TelemetryEntry telemetryEntry)
	{
		try
		{
			if (this.m_Debug)
			{
				this.LogEvent(telemetryEntry);
			}
			if (this.m_UseTelemetry && this.m_TelemetryStarted)
			{
				this.m_PopsApiWrapper.SendTelemetry(telemetryEntry.eventName, (List<KeyValuePair<string, string>>)telemetryEntry.keyValuePairs);
			}
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Adds to the queue with no flag checks; entries wait there until Push.
	/// </summary>
	public void Buffer(PopsApiWrapper.TelemetryEntry telemetryEntry)
	{
		this.m_EntryBuffer.Add(telemetryEntry);
	}

	/// <summary>
	/// Sends the whole queue as one batch and then empties it, even when the batch was not sent. If
	/// the send throws, Clear is skipped and the entries remain for the next Push.
	/// </summary>
	public void Push()
	{
		try
		{
			if (this.m_Debug)
			{
				foreach (PopsApiWrapper.TelemetryEntry entry in this.m_EntryBuffer)
				{
					this.LogEvent(entry);
				}
			}
			if (this.m_EntryBuffer.Count > 0 && this.m_UseTelemetry && this.m_TelemetryStarted)
			{
				this.m_PopsApiWrapper.SendTelemetryMulti(this.m_EntryBuffer);
			}
			this.m_EntryBuffer.Clear();
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Only prints in debug builds or the editor, even when m_Debug is set.
	/// </summary>
	private void LogEvent(PopsApiWrapper.TelemetryEntry telemetryEntry)
	{
		if (Debug.isDebugBuild || Application.isEditor)
		{
			Debug.Log(StringUtils.SafeFormat("Pops telemetry event: {0}", new object[]
			{
				this.FormatDebugEvent(telemetryEntry)
			}));
		}
	}

	/// <summary>
	/// The hardware, DLC and language events are buffered and pushed as one batch. The BuffPanel
	/// tracking call runs after that and on its own.
	/// </summary>
	private void SendStartupEvents()
	{
		try
		{
			this.Buffer(PopsTelemetryEventFormatting.HardwareReport());
			this.BufferDLCEvents();
			this.Buffer(PopsTelemetryEventFormatting.GameLanguage(LocaleManager.instance.language, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName));
			this.Push();
			this.SendBuffPanelEvent();
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Keeps a persistent random GUID per platform user, or under one shared key when no valid user
	/// ID exists. The GUID is created on first run. The flag passed to Track is true only if an ID
	/// already existed before this call, and DLC attributes are attached only for a valid user.
	/// </summary>
	private void SendBuffPanelEvent()
	{
		try
		{
			UserID userID = PlatformService.userID;
			if (userID != UserID.invalid)
			{
				SavedString savedString = new SavedString(Settings.buffID + userID, Settings.colossal, string.Empty);
				string value = savedString.value;
				value = savedString.value;
				if (string.IsNullOrEmpty(value))
				{
					savedString.value = Guid.NewGuid().ToString();
				}
				Dictionary<string, string> customAttributes = this.FormatDLCAttributesForBuffPanel();
				BuffPanel.BuffPanel.Track(PopsManager.sBuffPanelToken, savedString.value, !string.IsNullOrEmpty(value), customAttributes, null);
			}
			else
			{
				SavedString savedString2 = new SavedString(Settings.buffID, Settings.colossal, string.Empty);
				string value2 = savedString2.value;
				value2 = savedString2.value;
				if (string.IsNullOrEmpty(value2))
				{
					savedString2.value = Guid.NewGuid().ToString();
				}
				BuffPanel.BuffPanel.Track(PopsManager.sBuffPanelToken, savedString2.value, !string.IsNullOrEmpty(value2), null);
			}
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
		}
	}

	/// <summary>
	/// Keys are "dlc_" plus the DLC's numeric enum value, and values are the earliest purchase time
	/// in Unix seconds. For example, DLC value 12 bought at 1500000000 gives "dlc_12" =
	/// "1500000000". A zero time, meaning no purchase date, is left out.
	/// </summary>
	private Dictionary<string, string> FormatDLCAttributesForBuffPanel()
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string>();
		foreach (object obj in Enum.GetValues(typeof(SteamHelper.DLC)))
		{
			SteamHelper.DLC dlc = (SteamHelper.DLC)obj;
			if (this.SendTelemetryForDLC(dlc) && SteamHelper.IsDLCAvailable(dlc) && SteamHelper.IsDLCOwned(dlc))
			{
				uint earliestPurchaseUnixTime = PlatformService.GetEarliestPurchaseUnixTime((uint)dlc);
				if (earliestPurchaseUnixTime != 0u)
				{
					dictionary.Add("dlc_" + (int)dlc, earliestPurchaseUnixTime.ToString());
				}
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Filters on IsAppOwned for the DLC's app ID but reports the IsDLCOwned result in each event.
	/// </summary>
	private void BufferDLCEvents()
	{
		foreach (object obj in Enum.GetValues(typeof(SteamHelper.DLC)))
		{
			SteamHelper.DLC dlc = (SteamHelper.DLC)obj;
			if (this.SendTelemetryForDLC(dlc) && SteamHelper.IsDLCAvailable(dlc) && SteamHelper.IsAppOwned((uint)dlc))
			{
				this.Buffer(PopsTelemetryEventFormatting.DLC(dlc, SteamHelper.IsDLCOwned(dlc)));
			}
		}
	}

	/// <summary>
	/// Excludes the None and NotAllowed markers and four specific Football entries from all DLC
	/// telemetry.
	/// </summary>
	private bool SendTelemetryForDLC(SteamHelper.DLC dlc)
	{
		return dlc != SteamHelper.DLC.None && dlc != SteamHelper.DLC.NotAllowed && dlc != SteamHelper.DLC.Football2 && dlc != SteamHelper.DLC.Football3 && dlc != SteamHelper.DLC.Football4 && dlc != SteamHelper.DLC.Football5;
	}

	private void RegisterTelemetryEvents()
	{
		LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(this.OnLocaleChanged);
		LoadingManager.instance.m_levelPreUnloaded += new LoadingManager.LevelPreUnloadedHandler(this.OnLevelUnloaded);
		UnlockManager.instance.EventMilestoneUnlocked += new UnlockManager.MilestoneUnlockedHandler(this.OnMilestoneUnlocked);
	}

	private void UnRegisterTelemetryEvents()
	{
		LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(this.OnLocaleChanged);
		LoadingManager.instance.m_levelPreUnloaded -= new LoadingManager.LevelPreUnloadedHandler(this.OnLevelUnloaded);
		UnlockManager.instance.EventMilestoneUnlocked -= new UnlockManager.MilestoneUnlockedHandler(this.OnMilestoneUnlocked);
	}

	/// <summary>
	/// In-game elapsed time is the current simulation date minus the starting date. Only the X and
	/// Z coordinates of the building's position are reported.
	/// </summary>
	public void OnBuildingPlaced(Building building)
	{
		try
		{
			this.Send(PopsTelemetryEventFormatting.BuildingPlaced(SimulationManager.instance.m_metaData.m_gameInstanceIdentifier, building.Info.m_dlcRequired, building.Info.m_isCustomContent, SimulationManager.instance.m_metaData.m_updateMode, SimulationManager.instance.m_metaData.m_currentDateTime - SimulationManager.instance.m_metaData.m_startingDateTime, building.Info.name, building.m_position.x, building.m_position.z));
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Only named milestones that open the unlock panel are reported.
	/// </summary>
	private void OnMilestoneUnlocked(MilestoneInfo info)
	{
		try
		{
			if (!string.IsNullOrEmpty(info.name) && info.m_openUnlockPanel)
			{
				this.Send(PopsTelemetryEventFormatting.MilestoneReached(SimulationManager.instance.m_metaData.m_gameInstanceIdentifier, info, SimulationManager.instance.m_metaData.m_currentDateTime - SimulationManager.instance.m_metaData.m_startingDateTime));
			}
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Buffers a playthrough-start event, flagged true, plus one ModUsed event per enabled plugin,
	/// and pushes them as a single batch. It also restarts the radio timer so the first
	/// RadioChannel duration is measured from here.
	/// </summary>
	public void Playthrough(SimulationManager.UpdateMode updateMode, string mapName)
	{
		try
		{
			this.Buffer(PopsTelemetryEventFormatting.Playthrough(SimulationManager.instance.m_metaData.m_gameInstanceIdentifier, updateMode, mapName, SimulationManager.instance.m_metaData.m_currentDateTime - SimulationManager.instance.m_metaData.m_startingDateTime, true));
			foreach (PluginManager.PluginInfo pluginInfo in Singleton<PluginManager>.instance.GetPluginsInfo())
			{
				if (pluginInfo.isEnabled)
				{
					this.Buffer(PopsTelemetryEventFormatting.ModUsed(pluginInfo));
				}
			}
			this.Push();
			this.m_RadioStationTimer = Time.time;
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	public void ScenarioStart(string name, bool builtin, PublishedFileId id, SteamHelper.DLC dlc)
	{
		try
		{
			this.Send(PopsTelemetryEventFormatting.ScenarioStarted(SimulationManager.instance.m_metaData.m_gameInstanceIdentifier, dlc, !builtin, SimulationManager.instance.m_metaData.m_currentDateTime - SimulationManager.instance.m_metaData.m_startingDateTime, name));
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	public void ScenarioEnd(string name, bool win, string trigger, SteamHelper.DLC dlc)
	{
		try
		{
			this.Send(PopsTelemetryEventFormatting.ScenarioEnded(SimulationManager.instance.m_metaData.m_gameInstanceIdentifier, dlc, SimulationManager.instance.m_metaData.m_currentDateTime - SimulationManager.instance.m_metaData.m_startingDateTime, name, win, trigger));
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Sends the matching playthrough event flagged false, reading the mode and map name from the
	/// simulation metadata just before the level unloads.
	/// </summary>
	private void OnLevelUnloaded()
	{
		try
		{
			this.Send(PopsTelemetryEventFormatting.Playthrough(SimulationManager.instance.m_metaData.m_gameInstanceIdentifier, SimulationManager.instance.m_metaData.m_updateMode, SimulationManager.instance.m_metaData.m_MapName, SimulationManager.instance.m_metaData.m_currentDateTime - SimulationManager.instance.m_metaData.m_startingDateTime, false));
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	public void UGCManaged(string name, bool check)
	{
		try
		{
			this.Send(PopsTelemetryEventFormatting.UGCManaged(check, name));
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Same event as UGCManaged, but queued for the next Push instead of sent at once.
	/// </summary>
	public void BufferUGCManaged(string name, bool check)
	{
		try
		{
			this.Buffer(PopsTelemetryEventFormatting.UGCManaged(check, name));
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	private void OnLocaleChanged()
	{
		try
		{
			string language = LocaleManager.instance.language;
			string systemLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			this.Send(PopsTelemetryEventFormatting.GameLanguage(language, systemLanguage));
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Each distinct tag is reported once per session, because the set is never cleared. Repeated
	/// presses return before anything is sent.
	/// </summary>
	public void ShortcutPressed(string tagString)
	{
		try
		{
			if (this.m_ShortcutsUsed.Contains(tagString))
			{
				return;
			}
			this.m_ShortcutsUsed.Add(tagString);
			this.Send(PopsTelemetryEventFormatting.ShortcutUsed(SimulationManager.instance.m_metaData.m_gameInstanceIdentifier, SimulationManager.instance.m_metaData.m_updateMode, tagString));
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	public void GuideMessage(string name)
	{
		try
		{
			this.Send(PopsTelemetryEventFormatting.GuideMessageReceived(SimulationManager.instance.m_metaData.m_gameInstanceIdentifier, name));
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Reports whole seconds since the previous call or the last Playthrough. For example, a timer
	/// of 100.0 and a time of 163.7 send 63, and the timer then becomes 163.7. Before any
	/// Playthrough, the timer starts at 0, so the first value counts from startup.
	/// </summary>
	public void RadioChannel(RadioChannelInfo lastStation)
	{
		try
		{
			float time = Time.time;
			this.Send(PopsTelemetryEventFormatting.RadioChannel(SimulationManager.instance.m_metaData.m_gameInstanceIdentifier, lastStation.name, (int)(time - this.m_RadioStationTimer)));
			this.m_RadioStationTimer = time;
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	public void OnNewsFeedClicked(string message, uint appid)
	{
		try
		{
			this.Send(PopsTelemetryEventFormatting.NewsFeedClicked(message, appid));
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	public void DayNightCycleManaged()
	{
		try
		{
			if (SimulationManager.exists)
			{
				this.Send(PopsTelemetryEventFormatting.DayNightCycle(SimulationManager.instance.m_enableDayNight));
			}
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Debounces the probability event. Each call cancels the pending one, so a burst of changes
	/// sends only the last value, one second after the final call. Passing instant=true cancels any
	/// pending send and sends now.
	/// </summary>
	public void DisasterProbabilityManaged(bool instant = false)
	{
		if (this.m_CurrentDelayedDisasterEvent != null)
		{
			base.StopCoroutine(this.m_CurrentDelayedDisasterEvent);
			this.m_CurrentDelayedDisasterEvent = null;
		}
		if (instant)
		{
			this.SendDisasterProbabilityEvent();
		}
		else
		{
			this.m_CurrentDelayedDisasterEvent = base.StartCoroutine(this.DelayedDisasterProbabilityManaged(1f));
		}
	}

	private IEnumerator DelayedDisasterProbabilityManaged(float delay = 1f)
	{
		yield return new WaitForSeconds(delay);
		this.SendDisasterProbabilityEvent();
		yield break;
	}

	/// <summary>
	/// Sends only when the natural disasters DLC is owned and the disaster manager exists.
	/// </summary>
	private void SendDisasterProbabilityEvent()
	{
		try
		{
			if (SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC) && DisasterManager.exists)
			{
				this.Send(PopsTelemetryEventFormatting.DisasterProbability(DisasterManager.instance.m_randomDisastersProbability));
			}
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to send telemetry event: " + ex);
		}
	}

	/// <summary>
	/// Builds a JSON-like line for log reading, inserting names and values as they are. For
	/// example, event "ev" with pairs a=1 and b=2 gives {"ev": {"a": "1", "b": "2"}}. The flag
	/// keeps a comma from being written before the first pair.
	/// </summary>
	private string FormatDebugEvent(PopsApiWrapper.TelemetryEntry telemetryEntry)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("{\"");
		stringBuilder.Append(telemetryEntry.eventName);
		stringBuilder.Append("\": {");
		bool flag = true;
		foreach (KeyValuePair<string, string> keyValuePair in telemetryEntry.keyValuePairs)
		{
			if (flag)
			{
				flag = false;
			}
			else
			{
				stringBuilder.Append(", ");
			}
			stringBuilder.Append("\"");
			stringBuilder.Append(keyValuePair.Key);
			stringBuilder.Append("\": \"");
			stringBuilder.Append(keyValuePair.Value);
			stringBuilder.Append("\"");
		}
		stringBuilder.Append("}}");
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Fallback addresses returned until the legal-document load supplies real ones.
	/// </summary>
	private static readonly string kPdxTermsOfUseDefault = "https://legal.publisher.example/terms-of-use";

	private static readonly string kPdxPrivacyDefault = "https://legal.publisher.example/privacy";

	private static readonly string sBuffPanelToken = "cities-skylines";

	private bool m_CachedLoggedIn;

	/// <summary>
	/// Null when not logged in, after a failed login, or when the fetch threw.
	/// </summary>
	private ICollection<PopsApiWrapper.Connection> m_CachedConnections;

	private PopsApiWrapper.AccountGetDetailsResult m_CachedAccountDetails;

	/// <summary>
	/// Gates every account entry point that checks it. Awake's failure path and OnApplicationQuit
	/// set it false.
	/// </summary>
	private bool m_AccountEnabled;

	/// <summary>
	/// Null if construction failed or after quitting.
	/// </summary>
	private PopsApiWrapper m_PopsApiWrapper;

	/// <summary>
	/// Null while a reload runs; otherwise holds the sorted documents the user has not yet agreed
	/// to.
	/// </summary>
	private List<PopsApiWrapper.LegalDocument> m_RequiredLegalDocuments;

	private string m_PrivacyUrl;

	private string m_TermsOfUseUrl;

	/// <summary>
	/// Events queued by Buffer, waiting for the next Push.
	/// </summary>
	private List<PopsApiWrapper.TelemetryEntry> m_EntryBuffer;

	private HashSet<string> m_ShortcutsUsed;

	/// <summary>
	/// Time.time of the last Playthrough or RadioChannel call, used as the start of the next radio
	/// duration.
	/// </summary>
	private float m_RadioStationTimer;

	private bool m_UseTelemetry;

	private bool m_Debug;

	/// <summary>
	/// Handle of the pending delayed disaster event, kept so a newer call can stop it.
	/// </summary>
	private Coroutine m_CurrentDelayedDisasterEvent;

	/// <summary>
	/// Set once by BeginTelemetry and never reset.
	/// </summary>
	private bool m_TelemetryStarted;

	public delegate void OnLoginChangedHandler();

	/// <summary>
	/// StatusMessage is empty on many successes. It may still be non-empty when Success is true,
	/// because the platform-ticket paths start it as the ticket result's name.
	/// </summary>
	public struct AccountActionResult
	{
		public AccountActionResult(bool success, string statusMessage)
		{
			this.Success = success;
			this.StatusMessage = statusMessage;
		}

		public bool Success;

		public string StatusMessage;
	}
}
