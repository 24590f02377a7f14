@echo off
rem Stand-in for the Visual C++ all-in-one installer script: it installs nothing.
echo Visual C++ runtime package stand-in
