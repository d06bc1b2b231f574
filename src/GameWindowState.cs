namespace ObdeDex { public sealed class GameWindowState { bool wasRunning; public int Observe(bool running) { if (running == wasRunning) return 0; wasRunning = running; return running ? -1 : 1; } } }
