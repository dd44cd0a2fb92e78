#!/usr/bin/env bash
# Stand-in for the customer's SFTP server: Debian's real openssh-server (sshd), started on
# 127.0.0.1 with password login for a local user that this script creates, whose home holds an
# upload folder. Usage (as root): stubs/sshd.sh [port, 2222] [user, cdrsftp] [password, cdrsftp]
set -euo pipefail
port=${1:-2222}
user=${2:-cdrsftp}
pass=${3:-cdrsftp}

id "$user" >/dev/null 2>&1 || useradd --create-home --shell /bin/sh "$user"
echo "$user:$pass" | chpasswd
install -d -o "$user" "/home/$user/upload"
mkdir -p /run/sshd
ssh-keygen -A >/dev/null
pkill -f "sshd -p $port " || true
# One host key, whose fingerprint is the one to pass as -skey.
/usr/sbin/sshd -p "$port" -o ListenAddress=127.0.0.1 -o PasswordAuthentication=yes -o HostKey=/etc/ssh/ssh_host_ed25519_key
echo "sshd on 127.0.0.1:$port, user $user, -skey $(ssh-keygen -lf /etc/ssh/ssh_host_ed25519_key.pub | cut -d' ' -f2)"
