using System;

namespace Torvono.Licensing;

/// <summary>The signed result of a network activation.</summary>
public sealed record LicenseResponse(string Token, DateTime ServerTime);
