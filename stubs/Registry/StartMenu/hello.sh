#!/bin/sh
# STAND-IN program of the stand-in start menu (target of Programs/Hello.lnk): leaves a line in
# hello.txt of the folder it was started in (the service's folder), where its launch can be seen.
echo "Hello from the start menu, $(date)" >> hello.txt
