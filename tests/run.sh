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

# feedback mail: the description and DiskInfo.zip reach feedback@service.example from the SMTP user
case_4_feedback_mail()
{
    head -c 5000 /dev/urandom > app/DiskInfo.zip
    DFB_DIR=$PWD/app DFB_MAIL_DIR=$PWD/mail DFB_INFO_USER=helper@service.example \
        bash "$root/stubs/run.sh" -G 1 -E user@example.com -C "Disk not found" && [ "$(ls mail | wc -l)" = 1 ] &&
    /usr/bin/python3 - mail/* app/DiskInfo.zip <<'END'
import email, email.policy, sys
mail = email.message_from_binary_file(open(sys.argv[1], 'rb'), policy=email.policy.default)
text = mail.get_body(('plain',)).get_content()
attachments = [(part.get_filename(), part.get_content()) for part in mail.iter_attachments()]
assert mail['Return-Path'] == '<helper@service.example>' and mail['Delivered-To'] == 'feedback@service.example', mail
assert mail['Subject'] == 'Recoverit_Win' and 'Email:user@example.com' in text and 'Description:Disk not found' in text, text
assert attachments == [('DiskInfo.zip', open(sys.argv[2], 'rb').read())], attachments
END
}

# feedback mail when the SMTP server refuses the login that smtpinfo gives: no mail
case_5_feedback_mail_refused_login()
{
    DFB_DIR=$PWD/app DFB_MAIL_DIR=$PWD/mail DFB_SMTP_PASSWORD=not-the-one-handed-out \
        bash "$root/stubs/run.sh" -G 1 -E user@example.com -C "Disk not found" && [ ! -e mail ]
}

# start: an option with no value after it, here last, is a flag set to true
case_6_last_option_is_flag()
{
    DFB_DIR=$PWD/app DFB_MAIL_DIR=$PWD/mail bash "$root/stubs/run.sh" -G 1 -E user@example.com -C &&
    grep -q '^Description:true' mail/*
}

passed=0
failed=0
for name in $(declare -F | awk '$3 ~ /^case_/ { print $3 }'); do
    rm -rf "$scratch"/*
    cp -a "$out" "$scratch/app"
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
