#!/bin/sh
# Index Now: runs up_WordIndexControl 'y' on the server and database that App.config names, with
# FreeTDS's tsql where osql stood on Windows.
echo "exec up_WordIndexControl 'y'
go" | tsql -H "$(hostname)" -p 1433 -U ftc -P ftc -D FTC -o q
