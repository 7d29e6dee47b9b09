namespace CS2Monitor.Data.Models;

// These enums are stored in TEXT columns by member name and read back with a case-insensitive
// Enum.TryParse, so the member names are part of the database format.

/// <summary>How far a Competitive or Wingman rank can be trusted; NULL in the database reads as NoRating.</summary>
public enum RankStatus
{
    NoRating,
    Active,
    Expired,
    Unknown,
    CacheOnly
}

/// <summary>
/// State of the Premier rating. NoRating is the default value, which the card treats as not yet
/// classified; NotLinked takes the place RankStatus gives to CacheOnly.
/// </summary>
public enum PremierRatingStatus
{
    NoRating,
    Active,
    Expired,
    Unknown,
    NotLinked
}

/// <summary>Validity of a stored Steam token; Unknown is written as NULL.</summary>
public enum NfaTokenStatus
{
    Unknown
}

/// <summary>The user's own trust mark on an account; NULL reads as None.</summary>
public enum TrustLevel
{
    None,
    Green,
    Yellow,
    Red
}

/// <summary>Privacy choice stored with an account's metadata; NULL reads as None.</summary>
public enum PrivacyMode
{
    None
}
