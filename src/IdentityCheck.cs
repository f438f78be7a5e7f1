namespace FastShare;

/// <summary>
/// How a requester's device key compares with the one on record: no key at all, a key seen for
/// the first time, the same PC let in before, or a different key under a known id.
/// </summary>
public enum IdentityCheck { Unverified, FirstContact, Trusted, Mismatch }
