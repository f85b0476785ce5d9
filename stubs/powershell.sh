#!/bin/sh
# Stand-in for Windows PowerShell running the plug-in's speech worker, which exists on Windows only.
# It ignores the PowerShell arguments and follows the worker's protocol: "ready" once started and
# after each line. A line is "spoken" by appending it to $NOMIC_SPEECH_FILE; a failed write ends
# the worker with exit code 3.
echo ready
while IFS= read -r line; do
  printf '%s\n' "$line" >> "${NOMIC_SPEECH_FILE:-spoken.txt}" || exit 3
  echo ready
done
