/*
 * Progress reports for each install step, and the verified install result.
 */
using Quarovex.Core.Layout;

namespace Quarovex.Core.Install;

public sealed record InstallProgress(InstallStep Step, string Message, double Fraction);

public sealed record InstallResult(LayoutPlan Plan, ReadPartitionTable Table, LayoutInfo Info);
