#!/bin/bash
# Builds DiskFeedBack, then runs each case_ function below against a fresh copy of the program's folder
# (app/ in a scratch directory, the case's working directory); prints a line a case and the totals.
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/src/DiskFeedBack/bin/Release/net48
dotnet build "$root/src/DiskFeedBack/DiskFeedBack.csproj" -c Release > /dev/null || { echo "build failed"; exit 1; }
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT

# start: with no arguments the program ends at once and leaves nothing behind
case_1_no_arguments()
{
    ls app > before && (cd app && mono DiskFeedBack.exe) && ls app | cmp before -
}

passed=0
failed=0
for name in $(declare -F | awk '$3 ~ /^case_/ { print $3 }'); do
    rm -rf "$scratch"/*
    cp -r "$out" "$scratch/app"
    if (cd "$scratch" && $name) > "$scratch.log" 2>&1; then
        echo "passed: $name"
        passed=$((passed + 1))
    else
        echo "FAILED: $name"
        sed 's/^/    /' "$scratch.log"
        failed=$((failed + 1))
    fi
done
rm -f "$scratch.log"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
