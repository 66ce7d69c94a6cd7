#!/usr/bin/env bash
# Démarre le bouchon du serveur (stubs/Serveur) puis le launcher contre lui, avec un profil à part
# dans .essai/ : le vrai profil de l'utilisateur n'est pas touché. Les arguments vont au launcher.
set -e
racine=$(cd "$(dirname "$0")/.." && pwd)
essai="$racine/.essai"
mkdir -p "$essai/config/Talvavo" "$essai/data"
[ -f "$essai/config/Talvavo/lanzador.cfg" ] ||
    printf 'hote=127.0.0.1\nsite=http://127.0.0.1:8888\n' > "$essai/config/Talvavo/lanzador.cfg"
dotnet build "$racine/src" -v q -nologo
dotnet build "$racine/stubs/Serveur" -v q -nologo
dotnet "$racine/stubs/Serveur/bin/Debug/net10.0/Serveur.dll" "$racine/stubs/Serveur" &
serveur=$!
trap 'kill $serveur' EXIT
lanceur="$racine/src/bin/Debug/net10.0/LorroNo.Launcher"
XDG_CONFIG_HOME="$essai/config" XDG_DATA_HOME="$essai/data" "$lanceur" "$@" || true
# Un changement de serveur relance le launcher : le bouchon reste tant qu'une instance tourne.
while pgrep -f "^$lanceur" > /dev/null; do sleep 1; done
