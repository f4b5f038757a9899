@"%~dp0SovietRoom.exe" --restore
