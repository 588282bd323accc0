# Runs one cluster job on the execution host, as the wrapper clusterjob.sh/.bat starts it:
#   python -B -E ClusterJobs.py <staging>/control.txt
# control.txt (written by the submit operation) holds: the cluster type and submit host, then
# application/arguments/redirect triples up to "done", the local scratch ("NOSCRATCH"), its UNC
# ("NOUNC"), the staging folder, cleanup (true/false), SSH/RSH, the live log name, the stdout and
# stderr live file names, then lists each ended by "done": input patterns, cancel input patterns,
# output patterns, excluded patterns, environment name/value pairs; then the name of the install
# root variable and the low disk space warning limit.
# The commands see the staging folder as RSM_SHARE_STAGING_DIRECTORY and the local scratch folder
# (blank without one) as RSM_LOCAL_SCRATCH_DIRECTORY.
# Writes into the staging folder: stdout.live/stderr.live (the commands' output),
# exitcodeCommands.rsmout (each command's exit code, "notRun" for those not run) and
# exitcode.rsmout (the job's exit code), and exits with that code.
import fnmatch
import os
import shutil
import subprocess
import sys


def read_list(lines, i):
    items = []
    while lines[i] != 'done':
        items.append(lines[i])
        i += 1
    return items, i + 1


def matching(folder, patterns, excludes):
    names = []
    for name in os.listdir(folder):
        if not os.path.isfile(os.path.join(folder, name)):
            continue
        if any(fnmatch.fnmatch(name, p) for p in patterns) and not any(fnmatch.fnmatch(name, e) for e in excludes if e):
            names.append(name)
    return names


def main(control_file):
    with open(control_file) as f:
        lines = [line.rstrip('\r\n') for line in f]
    i = 2
    commands = []
    while lines[i] != 'done':
        commands.append((lines[i], lines[i + 1], lines[i + 2]))
        i += 3
    i += 1
    scratch, _unc, staging, cleanup = lines[i], lines[i + 1], lines[i + 2], lines[i + 3] == 'true'
    stdout_live, stderr_live = lines[i + 6], lines[i + 7]
    i += 8
    inputs, i = read_list(lines, i)
    _cancel_inputs, i = read_list(lines, i)
    outputs, i = read_list(lines, i)
    excludes, i = read_list(lines, i)
    pairs, i = read_list(lines, i)
    environment = dict(os.environ)
    for k in range(0, len(pairs) - 1, 2):
        environment[pairs[k]] = pairs[k + 1]

    staging = staging or os.path.dirname(os.path.abspath(control_file))
    workdir = staging
    if scratch != 'NOSCRATCH':
        workdir = os.path.join(scratch, os.path.basename(staging.rstrip('/\\')))
        if not os.path.isdir(workdir):
            os.makedirs(workdir)
        for name in matching(staging, inputs, excludes):
            shutil.copy2(os.path.join(staging, name), workdir)
    environment['RSM_SHARE_STAGING_DIRECTORY'] = staging
    environment['RSM_LOCAL_SCRATCH_DIRECTORY'] = workdir if workdir != staging else ''

    codes = []
    with open(os.path.join(staging, stdout_live), 'a') as out, open(os.path.join(staging, stderr_live), 'a') as err:
        for application, arguments, redirect in commands:
            if codes and codes[-1] != 0:
                codes.append('notRun')
                continue
            target = out
            if redirect != 'null':
                target = open(os.path.join(workdir, redirect), 'a')
            out.write('running: %s %s\n' % (application, arguments))
            out.flush()
            code = subprocess.call('"%s" %s' % (application, arguments), shell=True, cwd=workdir, env=environment, stdout=target, stderr=err)
            if target is not out:
                target.close()
            codes.append(code)

    if workdir != staging:
        for name in matching(workdir, outputs, excludes):
            shutil.copy2(os.path.join(workdir, name), staging)
        if cleanup:
            shutil.rmtree(workdir, ignore_errors=True)

    exit_code = next((c for c in codes if c != 0 and c != 'notRun'), 0)
    with open(os.path.join(staging, 'exitcodeCommands.rsmout'), 'w') as f:
        f.write('[%s]\n' % ', '.join(str(c) for c in codes))
    with open(os.path.join(staging, 'exitcode.rsmout'), 'w') as f:
        f.write('%d\n' % exit_code)
    return exit_code


if __name__ == '__main__':
    sys.exit(main(sys.argv[1]))
