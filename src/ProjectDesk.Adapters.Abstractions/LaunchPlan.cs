/*
 * Describes what to start and how: the executable, arguments, working directory, wait timeout and
 * launch preferences.
 */
using System;

namespace ProjectDesk.Adapters.Abstractions;

public sealed record LaunchPlan(
    string Executable,
    string Arguments,
    string WorkingDirectory,
    TimeSpan WaitTimeout,
    bool RequiresUserLaunch = false,
    bool PreferExistingWindows = false,
    string? Notes = null);
