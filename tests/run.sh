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

# prints the value of key $2 in section [$1] of the program's GalvoRia.ini
ini()
{
    awk -F= -v section="[$1]" -v key="$2" '/^\[/ { inside = ($0 == section) } inside && $1 == key { print $2 }' app/GalvoRia.ini
}

# feature switches: the language from GalvoRia.ini picks the PID that the redirect server is asked about
case_2_feature_switches()
{
    printf '[Language]\nDefault=German\n' > app/GalvoRia.ini
    cp "$root/tests/Customization.xml" app/
    DFB_DIR=$PWD/app DFB_ON=4135:c8 bash "$root/stubs/run.sh" -G 1 -E user@example.com -C text
    [ "$(ini DiskFeedBack DiskFeedback)" = 1 ] && [ "$(ini Questionnaire Questionnaire)" = 0 ] && [ "$(ini Language Default)" = German ]
}

# feature switches with no GalvoRia.ini: English, the shipped Customization.xml, PID 4134
case_3_feature_switches_default_language()
{
    DFB_DIR=$PWD/app DFB_ON=4134:c11 bash "$root/stubs/run.sh" -G 1 -E user@example.com -C text
    [ "$(ini DiskFeedBack DiskFeedback)" = 0 ] && [ "$(ini Questionnaire Questionnaire)" = 1 ]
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
