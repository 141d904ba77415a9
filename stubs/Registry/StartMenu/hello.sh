#!/bin/sh
# STAND-IN program of the stand-in start menu (target of Programs/Hello.lnk): leaves a line in the
# user's home folder, where its launch can be seen.
echo "Hello from the start menu, $(date)" >> "$HOME/PocketCloudHello.txt"
