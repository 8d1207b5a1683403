@echo off
rem Waits for ClientUpdater to exit, removes the update folder, then this script.
timeout /t 5 /nobreak > nul
rmdir /s /q "{0}"
del "%~f0"
