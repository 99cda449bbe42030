// Loc.I is one instance for the process, and some tests set environment variables (XDG_*, PATH):
// they must not overlap.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
