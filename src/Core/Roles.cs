/*
 * DevKind names five kinds of development task; ProcRole names process roles, with None first and
 * therefore the default value.
 */
namespace PCHealthCheck.Core {

    public enum DevKind { DevServer, Preview, Test, TypeCheck, Build }

    public enum ProcRole { None, NextDevCli, NextDevServer, NextWorker, NextBuild, Vitest, VitestWorker, TypeCheck, ManagedDevWorker, ManagedPreviewWorker, NextStart, DevLauncher, PreviewLauncher, PreviewStopCommand, DevEntry, NpmRunDev, NpmRunPreview, NpmTest, NpmOther, CommandWrapper, CodexApp, CodexHelper, ClaudeApp, ClaudeMem, McpServer, DesktopCommander, Protected, Shell, Terminal, UserProgram, NextServer }
}
