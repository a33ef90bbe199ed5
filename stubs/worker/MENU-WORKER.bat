@echo off
rem Menu console de secours du Worker.
powershell.exe -NoProfile -ExecutionPolicy Bypass -File "%~dp0outils\menu_worker.ps1" -Racine "%~dp0."
pause
