#!/usr/bin/env bash
# Stand-in for the GSM modem that sends the alarm SMS messages, a device that isn't here. socat runs
# it on the far side of a pty whose link path is the registry value SMSCOMPort:
#   socat PTY,link=/tmp/elbero-modem,raw,echo=0 EXEC:"bash stubs/modem/modem.sh /tmp/elbero-sms.txt"
# It answers in text mode: OK to each AT command, the "> " prompt after AT+CMGS="number", and after
# the text, which ends in Ctrl-Z, it appends the number and the text as one line (number, a tab,
# text) to the file named by its argument, then answers +CMGS and OK. A number that is not + and
# digits is refused after the text, as the network refuses it: +CMS ERROR: 21 and no OK.
sent=$1
number=
prompted=
while IFS= read -r line; do
   line=${line%$'\r'}
   if [ -n "$prompted" ]; then
      prompted=
      if [[ ! $number =~ ^\+[0-9]+$ ]]; then
         printf '\r\n+CMS ERROR: 21\r\n'
         continue
      fi
      printf '%s\t%s\n' "$number" "${line%$'\x1a'}" >> "$sent"
      printf '\r\n+CMGS: 1\r\n\r\nOK\r\n'
   elif [[ $line =~ ^AT\+CMGS=\"(.*)\"$ ]]; then
      number=${BASH_REMATCH[1]}
      prompted=1
      printf '\r\n> '
   elif [[ $line == AT* ]]; then
      printf '\r\nOK\r\n'
   fi
done
