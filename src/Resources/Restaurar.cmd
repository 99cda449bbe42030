@echo off
chcp 65001 >nul
title AppRescate
powershell -NoProfile -ExecutionPolicy Bypass -File "%~dp0restore.ps1"
echo.
pause
