#!/bin/bash
# 编译全部项目 (含 stubs/ 里的替身程序) 并运行全部测试
set -euo pipefail
cd "$(dirname "$0")"
for p in stubs/*/*.csproj; do [ -e "$p" ] && dotnet build "$p" -v q -nologo; done
dotnet test Talsanix.slnx -nologo
