# Account area: a Steam folder for the run (config/loginusers.vdf with two accounts, the first
# MostRecent, and the Steam client's cached avatar of that account), named to the launcher through
# ProgramFiles(x86) as GetSteamPath reads it; and a stand-in Steam client, a copy of sleep run
# under the name steam, so that the launcher sees Steam running.
steam_root="$run/programs"
mkdir -p "$steam_root/Steam/config/avatarcache"
cat >"$steam_root/Steam/config/loginusers.vdf" <<'VDF'
"users"
{
	"76561198000000101"
	{
		"AccountName"		"fox_one"
		"PersonaName"		"Лиса"
		"RememberPassword"		"1"
		"MostRecent"		"1"
		"Timestamp"		"1797000000"
	}
	"76561198000000102"
	{
		"AccountName"		"fox_two"
		"PersonaName"		"Second Fox"
		"RememberPassword"		"1"
		"MostRecent"		"0"
		"Timestamp"		"1796000000"
	}
}
VDF
cp "$root/stubs/data/account-avatar-cached.png" "$steam_root/Steam/config/avatarcache/76561198000000101.png"
launcher_env+=("ProgramFiles(x86)=$steam_root")
[ -x "$run/steam" ] || cp /bin/sleep "$run/steam"
"$run/steam" infinity &
pids+=($!)
