using Xunit;

// WinForms under Mono runs one message loop; tests that make windows must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
