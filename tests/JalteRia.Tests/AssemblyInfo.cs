// The program's parts are process-wide (Ayarlar.VeriKoku, ports, the engine process), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
