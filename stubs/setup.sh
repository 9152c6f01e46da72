# Puts the stand-ins for the Windows host programs in place for a run of AI Search under Mono.
# Source it from bash with HOME (and XDG_DATA_HOME, if set) as the program will have them:
#   . stubs/setup.sh
# cmd.exe, taskkill.exe and explorer.exe (stubs/windows), which the code starts by bare name, go on PATH.
# winget goes in LocalApplicationData/Microsoft/WindowsApps (~/.local/share under Mono), one of the
# folders Cli.RefreshPath puts on the Path that Cli.Find searches. The assistants are not installed:
# winget installs them (the Install button).
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export PATH="$stubs/windows:$PATH"
apps="${XDG_DATA_HOME:-$HOME/.local/share}/Microsoft/WindowsApps"
mkdir -p "$apps" && ln -sf "$stubs/winget/winget.exe" "$apps/winget.exe"
