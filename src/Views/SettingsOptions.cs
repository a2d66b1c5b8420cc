/*
 * Records that pair a settings enum value with a display name.
 */
using JalviNex.Models;

namespace JalviNex.Views;

public sealed record StartupBehaviorOption(StartupBehavior Value, string Name);
public sealed record BrowserEngineOption(BrowserEngineKind Value, string Name);
public sealed record NewTabBehaviorOption(NewTabBehavior Value, string Name);
