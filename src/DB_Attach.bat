#!/bin/sh
# On Windows this attached the demo's database files to the local server. The stand-in server
# in stubs/SqlServer holds its database itself, so there is nothing to attach here.
exit 0
