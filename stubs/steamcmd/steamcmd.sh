#!/usr/bin/env bash
# Stand-in for steamcmd, the command-line Steam client, which cannot be had here (no package,
# and it needs the Steam network). It runs a +runscript file as the plug-in writes it and prints
# the lines the plug-in reads. Its "Steam" is the folder beside this script (after links):
#   depots/<appid>/            the files app_update installs (depots/<appid>@<beta>/ for a beta,
#                              links followed);
#                              .buildid holds the build number, .login_required refuses anonymous
#   depots/workshop/<appid>/<item>/   the files workshop_download_item installs
#   accounts                   user:password[:steamguardcode] lines for non-anonymous logins
here="$(dirname "$(readlink -f "$0")")"
script=""
while [ $# -gt 0 ]; do
    case "$1" in
        +runscript) script="$2"; shift 2 ;;
        *) shift ;;
    esac
done
[ -f "$script" ] || { echo "ERROR! Failed to load script '$script'"; exit 1; }

echo "Steam Console Client (c) Valve Corporation - stand-in"
echo "Loading Steam API...OK"

installdir=""
user="anonymous"
status=0

# Like steamcmd, take a moment to shut down: the pty wrapper the plug-in runs it under can lose
# the last lines of a process that exits at once.
finish() {
    sleep 0.5
    exit "$1"
}

login() {
    user="$1"
    if [ "$user" = "anonymous" ]; then
        echo "Connecting anonymously to Steam Public...OK"
        return
    fi
    echo "Logging in user '$user' to Steam Public..."
    IFS= read -r password
    password="${password%$'\r'}"
    entry="$(grep -m1 "^$user:" "$here/accounts" 2>/dev/null)"
    if [ -z "$entry" ] || [ "$(cut -d: -f2 <<<"$entry")" != "$password" ]; then
        echo "FAILED (Invalid Password)"
        finish 5
    fi
    guard="$(cut -d: -f3 <<<"$entry")"
    if [ -n "$guard" ]; then
        echo "This computer has not been authenticated. Please enter the Steam Guard code sent to your email."
        IFS= read -r code
        if [ "${code%$'\r'}" != "$guard" ]; then
            echo "Two-factor code:FAILED"
            finish 5
        fi
    fi
    echo "Waiting for user info...OK"
}

progress() { # $1 phase, $2 total bytes
    for p in 10 40 70 100; do
        echo " Update state (0x61) $1, progress: $p.00 ($(( $2 * p / 100 )) / $2)"
        sleep 0.1
    done
}

app_update() {
    local id="$1" beta="" ; shift
    while [ $# -gt 0 ]; do
        case "$1" in
            -beta) beta="$2"; shift 2 ;;
            -betapassword) shift 2 ;;
            *) shift ;;
        esac
    done
    local depot="$here/depots/$id${beta:+@$beta}"
    if [ ! -d "$depot" ]; then
        echo "ERROR! Failed to install app '$id' (Invalid Platform)"; status=8; return
    fi
    if [ -f "$depot/.login_required" ] && [ "$user" = "anonymous" ]; then
        echo "ERROR! Failed to install app '$id' (No subscription)"; status=8; return
    fi
    local target="${installdir:-$id}"
    local total; total="$(du -sb "$depot" | cut -f1)"
    progress downloading "$total"
    mkdir -p "$target/steamapps" && cp -aL "$depot/." "$target/" || {
        echo "ERROR! Failed to install app '$id' (Disk write failure)"; status=8; return
    }
    rm -f "$target/.buildid" "$target/.login_required"
    progress committing "$total"
    cat > "$target/steamapps/appmanifest_$id.acf" <<ACF
"AppState"
{
	"appid"		"$id"
	"name"		"$id"
	"buildid"		"$(cat "$depot/.buildid" 2>/dev/null || echo 1)"
	"LastUpdated"		"$(date +%s)"
	"installdir"		"$target"
}
ACF
    echo "Success! App '$id' fully installed."
}

workshop_download_item() {
    local app="$1" item="$2"
    local source="$here/depots/workshop/$app/$item" target="${installdir:-.}/steamapps/workshop/content/$app/$item"
    if [ ! -d "$source" ]; then
        echo "ERROR! Download item $item failed (File Not Found)."; status=10; return
    fi
    mkdir -p "$target" && cp -a "$source/." "$target/"
    echo "Success. Downloaded item $item to \"$(readlink -f "$target")\" ($(du -sb "$source" | cut -f1) bytes)"
}

while IFS= read -r line <&3 || [ -n "$line" ]; do
    mapfile -t words < <(xargs printf '%s\n' <<<"$line")
    set -- "${words[@]}"
    case "$1" in
        force_install_dir) installdir="$2" ;;
        login) login "$2" ;;
        app_update) shift; app_update "$@" ;;
        workshop_download_item) workshop_download_item "$2" "$3" ;;
        quit) finish "$status" ;;
        *) ;;
    esac
done 3< "$script"
finish "$status"
