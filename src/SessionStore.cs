using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace FastShare;

/// <summary>
/// Owns every connection's life: who asked, who is approved, what they may do,
/// and how it ends. Everything is kept in memory, because permissions are per
/// session by design and die with the process.
/// </summary>
public sealed class SessionStore
{
	// A host with nothing worth sharing should not be able to be talked into
	// doing nothing about it forever; this gives approval a deadline.
	public static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(5);

	private readonly ConcurrentDictionary<string, PendingApproval> _pending = new();
	private readonly ConcurrentDictionary<string, Session> _byToken = new();
	private readonly ConcurrentDictionary<string, Session> _byPeer = new();
	private readonly HashSet<string> _rejected = [];
	private readonly Lock _gate = new();

	/// <summary>Whether this peer has already been turned away this run.</summary>
	public Func<string, bool> IsBlocked { get; set; } = _ => false;

	/// <summary>The share names that should travel with the approval prompt.</summary>
	public Func<IReadOnlyList<string>> AvailableShares { get; set; } = Array.Empty<string>;

	/// <summary>The access this host already decided to give a peer before, if any.</summary>
	public Func<string, Permissions> RememberedPermissions { get; set; } = _ => null;

	/// <summary>The key named when a peer's address was trusted before, if there is one.</summary>
	public Func<string, string> KnownKey { get; set; } = _ => null;

	/// <summary>Whether a peer may connect without this host deciding, because it owns
	/// both ends and asked to be linked while the tunnel was on.</summary>
	public Func<string, bool> AutoApproves { get; set; } = _ => false;

	private readonly ConcurrentDictionary<string, DateTime> _challenges = new();

	/// <summary>This host's own access code, so a code that has been thrown away cannot be used
	/// from a remembered grant.</summary>
	public Func<string> CodeSecret { get; set; } = () => null;

	/// <summary>The access code that is actually in force right now.</summary>
	public Func<string> CurrentCode { get; set; } = () => null;

	/// <summary>An ask that is trusted to approve itself.</summary>
	public event Action<PendingApproval> AutoApproved;

	public event Action<PendingApproval> ApprovalNeeded;

	// ------------------------------------------------------------------
	// Proving a connection comes from the key it presents

	/// <summary>
	/// Issues one challenge - not an anonymous number, but a pull to send a key bound to this
	/// machine - so the mechanism alone can prove who it contacted.
	/// </summary>
	public string IssueChallenge()
	{
		var now = DateTime.UtcNow;
		// Enumerating a ConcurrentDictionary while removing from it is allowed. Challenges older
		// than two minutes are pruned on every issue.
		foreach (var (challenge, issuedAt) in _challenges)
			if (now - issuedAt > TimeSpan.FromMinutes(2))
				_challenges.TryRemove(challenge, out _);

		// Clearing drops fresh challenges too, so a request still holding one then fails
		// verification and must ask again.
		if (_challenges.Count > 1000)
			_challenges.Clear();

		// 16 random bytes become 32 lowercase hex characters.
		string nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
		_challenges[nonce] = now;
		return nonce;
	}

	/// <summary>The key the request proved it holds - the challenge was this host's own, is
	/// fresh enough, and the signature is over this peer's name and that challenge. Null otherwise.</summary>
	public string VerifiedKeyOf(SessionRequest request, string hostFingerprint)
	{
		// A missing or empty field returns before any challenge is touched, so the challenge stays
		// usable.
		if (request.PublicKey is not { Length: > 0 } key ||
			request.Signature is not { Length: > 0 } signature ||
			request.Nonce is not { Length: > 0 } nonce)
			return null;

		// A challenge is spent by the attempt that uses it, so one captured signature cannot
		// be replayed and a key cannot be probed in a loop against one fixed challenge.
		if (!_challenges.TryRemove(nonce, out var from) || DateTime.UtcNow - from > TimeSpan.FromMinutes(2))
			return null;
		// The challenge was removed above, so a signature that fails here still uses it up.
		if (!PeerIdentity.Verify(key, signature, request.PeerId, nonce, hostFingerprint))
			return null;
		return key;
	}

	// ------------------------------------------------------------------
	// Approval

	/// <summary>
	/// Called when a peer introduces itself. May report the outcome immediately
	/// (when the peer is on this machine, which needs no approval) or record a
	/// pending request the UI must answer.
	/// </summary>
	public SessionStatus Request(SessionRequest request, string remoteAddress, out string requestId,
		string verifiedKey = null)
	{
		// Stays empty on every path that neither creates an ask nor points to an existing one.
		requestId = "";

		// The block checks come before the loopback shortcut, so a blocked or rejected peer is
		// refused even from this machine.
		if (IsBlocked(request.PeerId))
			return new("denied", null, "blocked");

		// A peer this host turned away earlier needs a fresh decision - code or nothing.
		lock (_gate) if (_rejected.Contains(request.PeerId))
			return new("denied", null, "kicked");

		// Two peers on the same machine is the test setup, and blocking it on a prompt
		// would force a second machine just to find out.
		if (IsLoopback(remoteAddress))
			return new("approved",
				Grant(request, Permissions.All, loopback: true, remoteAddress: remoteAddress), null);

		// Expire forgotten asks before the busy check, or a screen that is never answered
		// blocks every new sender forever.
		SweepPending();

		// One asker at a time. Without this, two senders connecting together end up in
		// a race over whichever approval window answers: that is how a file lands in
		// the wrong person's destination. Turning a second request away is instant and
		// safe - the sender gets a reason it can act on, never a wrong session.
		foreach (var asking in _pending.Values)
		{
			if (asking.Decided || asking.Abandoned) continue;
			// A test peer verifying from the same machine is not a second sender.
			if (asking.RemoteAddress == remoteAddress && asking.PeerId != request.PeerId) continue;
			if (asking.PeerId == request.PeerId)
			{
				// The same peer, re-requesting (a connection restarting itself) should not
				// be told to go away - point it at the one already waiting.
				requestId = asking.RequestId;
				// No new ask is stored and ApprovalNeeded does not fire again.
				return new("pending", null, null);
			}
			return new("denied", null, "busy");
		}

		// With a tunnel on, the peer that owns both ends needs no prompt - and
		// prompting it would mean filling the other machine's screen with a
		// window no one can reach.
		string keyOnRecord = KnownKey(request.PeerId);
		// A record with no proven key counts as Mismatch, not Unverified. Four outcomes: no record
		// and no key is Unverified, no record but a key is FirstContact, a record equal to the key
		// is Trusted, and a record with any other key or none is Mismatch.
		IdentityCheck identity = keyOnRecord is null ? verifiedKey is null ? IdentityCheck.Unverified : IdentityCheck.FirstContact
			: string.Equals(keyOnRecord, verifiedKey, StringComparison.Ordinal) ? IdentityCheck.Trusted : IdentityCheck.Mismatch;

		// At most the first 8 characters of the peer id are logged; Min keeps a shorter id from
		// throwing.
		Diagnostics.Log("identity", $"{ResolveReportedName(request)} ({request.PeerId[..Math.Min(8, request.PeerId.Length)]}…) from {remoteAddress}: {identity}");

		// A key proves the device but not that it should be let in. A phone someone got
		// hold of is still that phone, so 'Require the code' has to mean something - a
		// request that cannot produce it is turned away before anyone is asked.
		string secret = CodeSecret();
		// Runs before auto-approval, so even a trusted tunnel peer must present the code. The
		// comparison ignores case, and a null or empty secret means no code is required.
		if (!string.IsNullOrEmpty(secret) && !string.Equals(secret, request.Code, StringComparison.OrdinalIgnoreCase))
		{
			Diagnostics.Log("identity", $"refused {ResolveReportedName(request)} from {remoteAddress}: old or missing code");
			return new("denied", null, "code-changed");
		}

		// Auto-approval needs all three: a Trusted identity, AutoApproves, and a remembered grant.
		// Missing any one falls through to the normal prompt.
		if (identity == IdentityCheck.Trusted && AutoApproves(request.PeerId))
			if (RememberedPermissions(request.PeerId) is { } remembered)
			{
				// The "auto" id is never stored in _pending, so polling it gets a plain denial.
				var automatic = new PendingApproval
				{
					Identity = identity,
					PublicKey = verifiedKey,
					RequestId = "auto", PeerId = request.PeerId, Username = ResolveReportedName(request),
					RemoteAddress = remoteAddress, Os = request.Os, Suggested = remembered,
				};
				// The session already exists, and Changed has already fired, before AutoApproved
				// handlers run.
				var grant = Grant(request, remembered, false, remoteAddress);
				AutoApproved?.Invoke(automatic);
				return new("approved", grant, null);
			}

		var pending = new PendingApproval
		{
			Identity = identity,
			PublicKey = verifiedKey,
			RequestId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)),
			PeerId = request.PeerId,
			Username = ResolveReportedName(request),
			RemoteAddress = remoteAddress,
			Os = request.Os,
			// A key that no longer matches may not inherit anything - the record may be
			// what changed.
			Suggested = identity == IdentityCheck.Mismatch
				? Permissions.ReadOnly
				: RememberedPermissions(request.PeerId) ?? Permissions.ReadOnly,
			AvailableShares = AvailableShares(),
		};
		// Stored before ApprovalNeeded fires, so a handler may call Approve or IsPending
		// synchronously and find it.
		_pending[pending.RequestId] = pending;
		requestId = pending.RequestId;
		ApprovalNeeded?.Invoke(pending);
		return new("pending", null, null);
	}

	private void SweepPending()
	{
		var now = DateTime.UtcNow;

		foreach (var (key, approval) in _pending)
		{
			var age = now - approval.RaisedUtc;
			// An undecided ask is dead once its window is gone - or once it stops being
			// polled. An answered one lingers a little longer so the asker's next poll
			// still finds it and says yes or no.
			bool expired = !approval.Decided && (age > PendingLifetime || approval.Abandoned) ||
						   approval.Decided && age > PendingLifetime * 2;
			if (!expired) continue;

			// Only the caller whose TryRemove succeeds raises the event, so a concurrent Poll
			// removing the same ask cannot raise it twice. Answered asks never raise it.
			if (_pending.TryRemove(key, out _) && !approval.Decided)
				PendingExpired?.Invoke(approval);
		}
	}

	/// <summary>An ask that timed out waiting to be answered.</summary>
	public event Action<PendingApproval> PendingExpired;

	/// <summary>Whether an ask is still open. The window reads this straight off the
	/// host's own state rather than trusting a message about it, so a missed message
	/// cannot leave a stale prompt on screen.</summary>
	public bool IsPending(string requestId) =>
		_pending.TryGetValue(requestId, out var approval) && !approval.Decided && !approval.Abandoned
		&& DateTime.UtcNow - approval.RaisedUtc <= PendingLifetime;

	/// <summary>
	/// Where the asker's connection is told its fate. This doubles as the wait:
	/// the caller connecting blocks on it while the user decides.
	/// </summary>
	public SessionStatus Poll(string requestId)
	{
		// An unknown id gets a denial with no reason, the same as an expired ask and unlike
		// "declined".
		if (!_pending.TryGetValue(requestId, out var approval))
			return new("denied", null, null);

		approval.LastPolledUtc = DateTime.UtcNow;

		// Abandoned is not checked here: the caller is polling right now, and the line above has
		// just refreshed LastPolledUtc.
		if (!approval.Decided && DateTime.UtcNow - approval.RaisedUtc > PendingLifetime)
		{
			// The window went away with no answer. A request nobody was asked about is not
			// a refusal - it is nothing - and said as such, or the peer is stuck in a wait.
			if (_pending.TryRemove(requestId, out _)) PendingExpired?.Invoke(approval);
			return new("denied", null, null);
		}
		if (!approval.Decided)
			return new("pending", null, null);

		// Answered, and the answer handed over exactly once.
		_pending.TryRemove(requestId, out _);
		return approval.Grant != null
			? new("approved", approval.Grant, null)
			: new("denied", null, approval.DenyReason ?? "declined");
	}

	/// <returns>True when there was a request waiting to be answered.</returns>
	public bool Approve(string requestId, Permissions permissions)
	{
		// IsPending also turns away an ask that is abandoned or past its five-minute window, even
		// though it is still stored.
		if (!_pending.TryGetValue(requestId, out var approval) || approval.Decided) return false;
		// An ask that is no longer open is not answered, and not pretended to be.
		if (!IsPending(requestId)) return false;

		// The rebuilt request has no machine name, so the session takes the name already resolved
		// into Username. Grant ends any earlier session for this peer.
		approval.Grant = Grant(new SessionRequest(approval.PeerId, approval.Username, null, null, null, null, null, null),
			permissions, false, approval.RemoteAddress);
		approval.Decided = true;
		return true;
	}

	public void Deny(string requestId, bool rememberForThisRun, string reason = "declined")
	{
		if (!_pending.TryGetValue(requestId, out var approval)) return;

		approval.Grant = null;
		approval.Decided = true;
		approval.DenyReason = reason;
		if (rememberForThisRun)
			lock (_gate) _rejected.Add(approval.PeerId);
	}

	/// <summary>Grants or changes what a peer may do. Takes effect mid-session.</summary>
	public bool UpdatePermissions(string peerId, Permissions permissions)
	{
		// Only a live session can be changed. NotifyChanged wakes any wait parked on the old
		// rights.
		if (!_byPeer.TryGetValue(peerId, out var session)) return false;
		session.Permissions = permissions;
		session.NotifyChanged();
		Changed?.Invoke();
		return true;
	}

	/// <summary>
	/// Records a session asked for by its owner rather than a peer - the reverse
	/// tunnel's. There is no approval step because the host chose who connects.
	/// Any earlier session for the same peer is discarded first, so re-issuing
	/// never leaves two live sessions for one device to revoke in the wrong order.
	/// </summary>
	public Session CreateReverse(string peerId, string username, Permissions permissions)
	{
		if (_byPeer.TryGetValue(peerId, out var earlier))
		{
			_byPeer.TryRemove(peerId, out _);
			_byToken.TryRemove(earlier.Token, out _);
			earlier.End();
			SessionEnded?.Invoke(earlier);
		}

		var session = new Session
		{
			Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
			PeerId = peerId,
			Username = string.IsNullOrWhiteSpace(username) ? "Unknown" : username,
			Permissions = permissions,
			IsReverse = true,
			RemoteAddress = "tunnel",
		};
		_byToken[session.Token] = session;
		_byPeer[session.PeerId] = session;
		Changed?.Invoke();
		return session;
	}

	/// <summary>What a reverse session is currently allowed to do, so its tunnel can be
	/// re-issued with the same rights rather than a default.</summary>
	public Permissions ReversePermissions(string peerId) =>
		_byPeer.TryGetValue(peerId, out var session) && session.IsReverse ? session.Permissions : null;

	/// <summary>Ends a session. Safe to call more than once.</summary>
	public void Revoke(string peerId, string reason = null)
	{
		// Whoever wins the TryRemove ends the session and raises the events, so repeated or
		// concurrent calls do this at most once.
		if (!_byPeer.TryRemove(peerId, out var session)) return;
		_byToken.TryRemove(session.Token, out _);
		session.End(reason);
		SessionEnded?.Invoke(session);
		Changed?.Invoke();
	}

	/// <summary>Ends every connection. Used when the host changes how it accepts peers.</summary>
	public void RevokeAll(string reason = null)
	{
		// When nothing is connected, Changed is not raised at all.
		if (_byToken.IsEmpty && _byPeer.IsEmpty)
			return;

		// Snapshot first: the maps are cleared next, and every session is ended before any
		// SessionEnded handler runs. By then handlers no longer find it in Active.
		var everyone = _byToken.Values.ToList();
		foreach (var session in everyone)
			session.End(reason);
		_byToken.Clear();
		_byPeer.Clear();
		foreach (var session in everyone)
			SessionEnded?.Invoke(session);
		Changed?.Invoke();
	}

	/// <summary>
	/// Drops connections that have gone quiet for too long. Nothing sends a
	/// heartbeat, so client and host can never disagree about whether a session
	/// is alive; the host is the only side that has to notice it is over.
	/// </summary>
	public int ExpireStale(TimeSpan idleFor)
	{
		// For example, with idleFor of ten minutes at 10:11, the cutoff is 10:01, so a session
		// last seen at 10:00 is revoked.
		var cutoff = DateTime.UtcNow - idleFor;
		int expired = 0;

		// A copy, because Revoke removes from _byToken while this loop runs.
		foreach (var session in _byToken.Values.ToList())
		{
			// Loopback and reverse sessions are never expired here, however long they are idle.
			if (session.IsLoopback || session.IsReverse || session.LastSeenUtc > cutoff)
				continue;

			Revoke(session.PeerId, "lost");
			expired++;
		}
		return expired;
	}

	/// <summary>Ends a session and keeps that device out for the rest of the run.</summary>
	public void RejectPeer(string peerId)
	{
		// The peer is marked as rejected before its session goes, so a reconnect that races the
		// revoke is already turned away.
		lock (_gate) _rejected.Add(peerId);
		Revoke(peerId, "kicked");
	}

	/// <summary>Ends a session from its bearer token - the path the end-session
	/// route takes. Returns the ended session, or null if it was already gone.</summary>
	public Session EndByToken(string token, string reason = null)
	{
		if (!_byToken.TryGetValue(token, out var session)) return null;
		Revoke(session.PeerId, reason);
		return session;
	}

	// ------------------------------------------------------------------
	// Asking permission again, mid-session

	/// <summary>One resume request, addressed to whoever is still connected. Kept apart
	/// from the connection approval above on purpose: "let this one keep an interrupted
	/// job" and "let this device in at all" are different decisions, and approving one
	/// should never quietly involve the other.</summary>
	public sealed record ResumeAsk(string Id, string PeerId, string PeerName, string What,
		string Kind = "resume");

	public event Action<ResumeAsk> ResumeAsked;

	/// <summary>What each open ask is waiting on, by ask id. The word - not the bool the
	/// screen asked with - is what goes into the record afterwards: "no" and "got away"
	/// are different sentences, and the history has to be able to say which.</summary>
	private readonly ConcurrentDictionary<string, string> _resumeAnswers = new();

	/// <summary>Asks, and returns at once with an id to watch.</summary>
	public string AskResume(string peerId, string peerName, string what, string kind = "resume")
	{
		string id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
		_resumeAnswers[id] = "pending";
		ResumeAsked?.Invoke(new ResumeAsk(id, peerId, peerName, what, kind));
		return id;
	}

	/// <summary>Records the answer to a resume request. Ignored once the ask has been
	/// withdrawn, so a late "yes" cannot quietly turn back into one.</summary>
	public void AnswerResume(string id, bool yes)
	{
		// Only a pending ask takes an answer, so a second answer, or one given after withdrawal,
		// is ignored.
		_resumeAnswers.TryUpdate(id, yes ? "yes" : "no", "pending");
	}

	/// <summary>Takes an ask back - the person walked away, or connecting lost out to the
	/// way the file would have gone anyway.</summary>
	public void WithdrawResume(string id)
	{
		// This also replaces an answer already given, including "yes".
		if (_resumeAnswers.ContainsKey(id)) _resumeAnswers[id] = "withdrawn";
	}

	/// <summary>"unknown" for an ask that never existed or has already been cleaned up -
	/// which the asking side treats as too late, and stops waiting.</summary>
	public string ResumeState(string id) => _resumeAnswers.TryGetValue(id, out var answer) ? answer : "unknown";

	// ------------------------------------------------------------------
	// Cancelling someone else's work

	// Never persisted: the peers whose connections have been asked to cancel, stored in
	// one flat set like the rest of the session state, checked in one place per request,
	// and expected to be drained promptly.
	private readonly ConcurrentDictionary<string, bool> _cancelAsked = new(StringComparer.OrdinalIgnoreCase);

	// Who this side has just cancelled, and for how long: their connection may not start
	// moving another file before the window closes. Still one flat set - each asker gets
	// its own entry - and drained by time, not by whether the connection ever comes back for it.
	private readonly ConcurrentDictionary<string, DateTime> _refuseFrom = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Stops that peer's connection from taking anything in, for a little while.</summary>
	public void AskCancel(string peerId)
	{
		_cancelAsked[peerId] = true;
		// This deadline is the only thing RefusesTransfers reads. A repeat ask moves it later.
		_refuseFrom[peerId] = DateTime.UtcNow + TimeSpan.FromSeconds(8);
	}

	/// <summary>Consumes a pending cancel for that peer, leaving none behind.</summary>
	public bool WantsCancel(string peerId) => _cancelAsked.TryRemove(peerId, out _);

	/// <summary>Whether a transfer arriving this late should be turned away at once.</summary>
	public bool RefusesTransfers(string peerId)
	{
		if (!_refuseFrom.TryGetValue(peerId, out var until)) return false;

		var now = DateTime.UtcNow;
		if (now > until + TimeSpan.FromSeconds(20))
		{
			// Entries are removed only here, lazily, once 20 seconds have passed after the
			// deadline.
			_refuseFrom.TryRemove(peerId, out _);
			return false;
		}
		return now >= until;
	}

	public Session Lookup(string token)
	{
		if (!_byToken.TryGetValue(token, out var session))
			return null;

		// A device just blocked must stop at the very next request, not
		// when the ban happens to be retried.
		if (IsBlocked(session.PeerId))
		{
			// Revoked with no reason, so EndReason stays null for a blocked device.
			Revoke(session.PeerId);
			return null;
		}

		// Only a successful lookup refreshes LastSeenUtc, and that is the clock ExpireStale
		// measures.
		session.LastSeenUtc = DateTime.UtcNow;
		return session;
	}

	// ------------------------------------------------------------------

	private static string ResolveReportedName(SessionRequest request)
	{
		// The name is trimmed, and a name that is only whitespace falls through to the next
		// choice.
		if (!string.IsNullOrWhiteSpace(request.Username)) return request.Username.Trim();
		if (!string.IsNullOrWhiteSpace(request.MachineName)) return request.MachineName.Trim();
		return "Unknown";
	}

	private SessionGrant Grant(SessionRequest request, Permissions permissions, bool loopback = false, string remoteAddress = "")
	{
		var session = new Session
		{
			Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
			PeerId = request.PeerId,
			Username = ResolveReportedName(request),
			Permissions = permissions,
			IsLoopback = loopback,
			RemoteAddress = remoteAddress,
		};
		// The earlier session is ended, so its parked waits wake. Its _byPeer entry is overwritten
		// just below.
		if (_byPeer.TryGetValue(session.PeerId, out var earlier))
		{
			_byToken.TryRemove(earlier.Token, out _);
			earlier.End();
		}
		_byToken[session.Token] = session;
		_byPeer[session.PeerId] = session;
		Changed?.Invoke();

		// A peer on this machine gets no code to remember: the grant it already holds
		// is all it needs, every time.
		return new SessionGrant(session.Token, permissions, Environment.MachineName,
			loopback ? null : CurrentCode());
	}


	public event Action<Session> SessionEnded;

	/// <summary>Fires whenever the set of sessions or their rights changes.</summary>
	public event Action Changed;

	/// <summary>
	/// A copy, so callers can enumerate it while sessions come and go.
	/// </summary>
	public IReadOnlyList<Session> Active => [.. _byToken.Values];

	// ------------------------------------------------------------------
	// Share-back: ask a peer to send its own shares in the other direction.
	//
	// The host cannot open a connection to a guest it never hosted, so this
	// rides the guest's existing long-poll: the ask waits in this flag until
	// that session next polls, which answers with the question and starts a
	// fresh connection outward.

	// One flat set of who owes a share-back, checked in one place per poll -
	// no per-peer state to keep alongside this.
	private readonly ConcurrentDictionary<string, bool> _shareBackAsked = new(StringComparer.OrdinalIgnoreCase);

	/// <returns>False if there is no such live session to ask.</returns>
	public bool AskForShareBack(string peerId)
	{
		// Only a peer with a live session can be asked. The flag stays until that peer's next poll
		// consumes it.
		if (!_byPeer.ContainsKey(peerId)) return false;
		_shareBackAsked[peerId] = true;
		return true;
	}

	/// <summary>Consumes a pending ask for that session, if there is one.</summary>
	public bool WantsShareBack(string peerId) => _shareBackAsked.TryRemove(peerId, out _);

	// Same long-poll, same flat-set shape, for a speed check - asked of every remote
	// peer at once. Returns how many peers were actually asked.
	private readonly ConcurrentDictionary<string, bool> _speedTestAsked = new(StringComparer.OrdinalIgnoreCase);

	public int AskForSpeedTest()
	{
		int count = 0;
		// Active is a snapshot. Loopback and reverse sessions are skipped, because no guest
		// long-poll would ever pick the flag up.
		foreach (var session in Active.Where(s => !s.IsLoopback && !s.IsReverse))
		{
			_speedTestAsked[session.PeerId] = true;
			count++;
		}
		return count;
	}

	/// <summary>Consumes a pending speed-check ask for that session, if there is one.</summary>
	public bool WantsSpeedTest(string peerId) => _speedTestAsked.TryRemove(peerId, out _);

	/// <summary>
	/// IPv4 or IPv6 - both loopback addresses mean the peer is the same
	/// machine. A dual-stack client may connect on ::1 rather than 127.0.0.1,
	/// so both are checked.
	/// </summary>
	private static bool IsLoopback(string address) =>
		address is "127.0.0.1" or "::1" or "localhost";

	// ------------------------------------------------------------------

	/// <summary>One request for access, waiting for the host's answer.</summary>
	public sealed class PendingApproval
	{
		public required string RequestId { get; init; }
		public required string PeerId { get; init; }
		public required string Username { get; init; }
		public required string RemoteAddress { get; init; }
		public string Os { get; init; }

		/// <summary>What the peer presented, for the record. Null when no key was offered.</summary>
		public string PublicKey { get; init; }

		/// <summary>True once the asker has stopped polling for this request for more than
		/// fifteen seconds.</summary>
		public bool Abandoned => DateTime.UtcNow - LastPolledUtc > TimeSpan.FromSeconds(15);

		public Permissions Suggested { get; init; } = Permissions.ReadOnly;

		/// <summary>How much was checked about this identity, for the prompt to show.</summary>
		public IdentityCheck Identity { get; init; } = IdentityCheck.Unverified;

		public IReadOnlyList<string> AvailableShares { get; init; } = Array.Empty<string>();

		/// <summary>
		/// Set once, when the ask is constructed; every lifetime check measures from here.
		/// </summary>
		public DateTime RaisedUtc { get; } = DateTime.UtcNow;

		// The asker's own polling counts as the answer being awaited.
		public DateTime LastPolledUtc { get; set; } = DateTime.UtcNow;

		public SessionGrant Grant { get; set; }

		public bool Decided { get; set; }

		public string DenyReason { get; set; }
	}

	/// <summary>
	/// One approved connection. Never persisted, never logged with its token -
	/// the token is the credential.
	/// </summary>
	public sealed class Session
	{
		public required string Token { get; init; }
		public required string PeerId { get; init; }
		public required string Username { get; init; }

		/// <summary>What this peer is called, when the user has given it a name of its
		/// own. Empty means the name the peer itself reported.</summary>
		public string Nickname { get; set; }

		public string DisplayName =>
			!string.IsNullOrWhiteSpace(Nickname) ? Nickname : Username;
		public required Permissions Permissions { get; set; }

		/// <summary>How fast the peer said it could reach this host, in ms, if it
		/// ever reported one. Null for a peer that reports nothing.</summary>
		public double? ReportedRttMs { get; set; }

		/// <summary>The same machine - the peer is the local web UI itself.</summary>
		public bool IsLoopback { get; init; }

		/// <summary>A reverse-tunnel session. It is not a visitor, so it never expires
		/// for being idle (the tunnel has its own liveness check).</summary>
		public bool IsReverse { get; init; }

		public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
		public string RemoteAddress { get; init; } = "";

		/// <summary>Why the session ended, once it has. Null while it is still live;
		/// only the first reason given is kept.</summary>
		public string EndReason { get; private set; }

		/// <summary>Cancelled when the session ends, so a connection that is blocked
		/// waiting - for a move to be confirmed, for the next file - wakes up instead of
		/// leaking until shutdown.</summary>
		public CancellationTokenSource Ended { get; } = new();

		public void End(string reason = null)
		{
			// The first reason given wins; later calls cannot overwrite it.
			EndReason ??= reason;
			// Cancel throws once the source has been disposed; a session ended twice must not
			// fail.
			try { Ended.Cancel(); } catch { /* already ending */ }
		}

		/// <summary>
		/// The other thing that can wake a parked wait: not this connection going away, but its
		/// rights changing mid-wait. A connection parked waiting re-reads the rights when it fires.
		///
		/// Cancellable sources cannot be re-armed, so this one is swapped out instead - see
		/// <see cref="NotifyChanged"/>.
		/// </summary>
		public CancellationTokenSource Refreshed { get; private set; } = new();

		/// <summary>Tells anything parked waiting that the rights have changed.</summary>
		public void NotifyChanged()
		{
			// The new source is in place before the old one is cancelled, so a waiter that wakes
			// and reads Refreshed again waits on the fresh one.
			var previous = Refreshed;
			Refreshed = new CancellationTokenSource();
			try { previous.Cancel(); } catch { }
			// Disposed only after cancelling, so anything holding the old token has already seen
			// it fire.
			previous.Dispose();
		}
	}
}
