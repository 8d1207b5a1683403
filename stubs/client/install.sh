#!/usr/bin/env bash
# Stand-in OnlineBackupClient installation, which cannot be had here: the plainest files,
# registry values and processes on which one ClientUpdater run does each of its steps.
# Usage: stubs/client/install.sh DEST  (after the README's build command)
# DEST/app       the application folder        DEST/settings  the settings folder
# DEST/update    the unpacked update, with the built ClientUpdater in update/ClientUpdater/
# DEST/registry  Mono's registry, for MONO_REGISTRY_PATH=DEST/registry
# DEST/bin       AutoUpdateStarter and OnlineBackupClient, copies of sleep, for the updater to end
set -euo pipefail

[ $# -eq 1 ] || { echo "usage: $0 DEST" >&2; exit 2; }
root=$(cd "$(dirname "$0")/../.." && pwd)
build="$root/src/ClientUpdater/bin/Debug/net48"
[ -f "$build/ClientUpdater.exe" ] || { echo "$build/ClientUpdater.exe is missing: build first" >&2; exit 1; }

mkdir -p "$1"
dest=$(cd "$1" && pwd)
app="$dest/app" settings="$dest/settings" update="$dest/update" hklm="$dest/registry/LocalMachine"
mkdir -p "$app" "$settings" "$update/ClientUpdater" "$update/x64" "$update/x86" "$dest/bin"

# registry KEY VALUE...: KEY is a path below HKLM, each VALUE a <value> element of Mono's values.xml
registry() {
    local key
    key="$hklm/$(echo "$1" | tr 'A-Z\\' 'a-z/')"
    shift
    mkdir -p "$key"
    printf '<values>%s</values>\n' "$*" > "$key/values.xml"
}

registry 'SOFTWARE\OnlineBackupClient' \
    "<value name=\"InstallationPath\" type=\"string\">$app</value>" \
    "<value name=\"SettingsPath\" type=\"string\">$settings</value>"
registry 'Software\Microsoft\Windows\CurrentVersion\Uninstall\{8BA4FA2B-C7C8-4A0E-8A31-C64671E95745}_is1' \
    '<value name="DisplayVersion" type="string">0.9.0</value>' \
    '<value name="MajorVersion" type="int">0</value>' \
    '<value name="MinorVersion" type="int">9</value>'
registry 'SOFTWARE\Microsoft\Microsoft SQL Server' \
    '<value name="InstalledInstances" type="string-array"><string>MSSQLSERVER</string><string>SQLEXPRESS</string></value>'

# The application folder
for name in OnlineBackupClient OnlineBackupService; do
    cat > "$app/$name.exe.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <log4net>
    <appender name="LogFileAppender" type="log4net.Appender.RollingFileAppender">
      <file value="$name.log" />
    </appender>
  </log4net>
</configuration>
XML
done
echo old > "$app/OnlineBackupClient.exe.old"
echo old > "$app/certadm.dll"
cat > "$app/OnlineBackupClient.exe" <<SH
#!/bin/sh
# Stand-in OnlineBackupClient: records that it was started, with its arguments.
echo "started \$*" >> "$app/OnlineBackupClient.started"
SH
chmod +x "$app/OnlineBackupClient.exe"

# The settings folder
cat > "$settings/ClientSettings.xml" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<DalnoVan>
  <Settings>
    <Language>en</Language>
    <UpdateAutomatically>true</UpdateAutomatically>
  </Settings>
</DalnoVan>
XML
cat > "$settings/ServiceSettings.xml" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<DalnoVan>
  <Settings>
    <SQLServer>BACKUPHOST</SQLServer>
    <SQLUser>backup</SQLUser>
    <SQLPassword>secret</SQLPassword>
    <UseIntegratedSecurity>false</UseIntegratedSecurity>
    <ActivateSQLServer>true</ActivateSQLServer>
  </Settings>
</DalnoVan>
XML
cat > "$settings/Schedule.xml" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<ArrayOfScheduleTask>
  <ScheduleTask>
    <Name>Everything</Name>
    <FilterType>AllFiles</FilterType>
    <ExculdePath><string>C:\Temp</string></ExculdePath>
    <SQLDatabases>
      <ClientSQLDatabase><Name>BACKUPHOST\sales</Name></ClientSQLDatabase>
      <ClientSQLDatabase><Name>BACKUPHOST\STOCK\SQLEXPRESS</Name></ClientSQLDatabase>
    </SQLDatabases>
  </ScheduleTask>
  <ScheduleTask>
    <Name>No temporary files</Name>
    <FilterType>ExceptFiles</FilterType>
    <Filter><string>*.tmp</string></Filter>
    <ExculdePath><string>C:\Cache</string></ExculdePath>
  </ScheduleTask>
  <ScheduleTask>
    <Name>Documents</Name>
    <FilterType>OnlyFiles</FilterType>
    <Filter><string>*.doc</string></Filter>
    <ExculdePath><string>C:\Old</string></ExculdePath>
  </ScheduleTask>
</ArrayOfScheduleTask>
XML
cat > "$settings/Profiles.xml" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<profiles>
  <profile>
    <id>1</id>
    <name>My Documents</name>
    <paths><path>$MYDOC$</path></paths>
  </profile>
  <profile>
    <id>2</id>
    <name>Desktop</name>
    <paths></paths>
  </profile>
</profiles>
XML
echo '<Filters />' > "$settings/DefaultFilters.xml"

# The unpacked update
cp "$build"/* "$update/ClientUpdater/"
echo new > "$update/OnlineBackupClient.Changes.txt"
echo '<configuration />' > "$update/OnlineBackupClient.exe.config"
echo x64 > "$update/x64/OnlineBackupNative.dll"
echo x86 > "$update/x86/OnlineBackupNative.dll"

# Processes for the updater to end: start them with DEST/bin/NAME 600 &
cp "$(command -v sleep)" "$dest/bin/AutoUpdateStarter"
cp "$(command -v sleep)" "$dest/bin/OnlineBackupClient"

echo "Stand-in installation laid out in $dest"
