# Update area: the stand-in powershell.exe (stubs/bin) runs the launcher's install script with
# PowerShell for Linux when pwsh is there. Installs pwsh once as a dotnet tool into stubs/.run and
# puts it on the launcher's PATH; without it the stand-in only records the script.
if [ ! -x "$run/tools/pwsh" ]; then
  dotnet tool install PowerShell --version 7.6.10 --tool-path "$run/tools" >"$run/pwsh-install.log" 2>&1 ||
    echo "pwsh not installed (see $run/pwsh-install.log); powershell.exe will only record scripts" >&2
fi
export PATH="$run/tools:$PATH"
