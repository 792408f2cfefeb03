#!/bin/bash
# 启动程序: SQL Server 替身 (stubs/SqlServer) + 数据库结构与示例数据, 然后 fastcgi-mono-server4 + nginx 在 127.0.0.1 上提供网站.
# 用法: bash start.sh          编译、启动, 打印网址 (服务在后台运行, 进程号记在 run/pids)
#       bash start.sh stop     停止
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd); RUN=$ROOT/run; SITE=$ROOT/site
SITE_PORT=${SITE_PORT:-8080}; FCGI_PORT=${FCGI_PORT:-9000}; SQL_PORT=14330   # 与 site/Web.config 的连接串一致

stop() {
  [ -f "$RUN/pids" ] && while read -r p; do kill "$p" 2>/dev/null || true; done < "$RUN/pids"
  rm -f "$RUN/pids"
}
if [ "${1:-}" = "stop" ]; then stop; exit 0; fi
stop

# 编译, 把程序集放进网站的 bin/
for p in stubs/*/*.csproj; do dotnet build "$p" -v q -nologo >/dev/null; done
for p in $(grep -o 'Path="[^"]*"' Talsanix.slnx | cut -d'"' -f2 | grep -v '^tests/'); do dotnet build "$p" -v q -nologo >/dev/null; done
mkdir -p "$SITE/bin" "$RUN"
for d in 004_TalsanixNet 002_TalsanixWebCore 003_TalsanixWebErpCore 001_TalsanixDataApi; do
  [ -d "$d/bin/Debug/net48" ] && cp -r "$d/bin/Debug/net48/." "$SITE/bin/"
done

# JsEngine 的求值程序集 bin/Talsanix.Evaluator.dll: 运行中才生成的话 ASP.NET 会因 bin/ 变化重启应用 (会话与令牌丢失), 所以启动前生成
rm -f "$SITE/bin/Talsanix.Evaluator.dll"
(cd "$SITE/bin" && csharp -r:./Talsanix.Web.Core.dll -e 'new Microsoft.JScript.JScriptCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = System.IO.Path.GetFullPath("Talsanix.Evaluator.dll") }, "class Evaluator { public function Eval(expr : String) : String { return eval(expr); } }");' >/dev/null)

# SQL Server 替身: 新库, 建结构, 示例数据 (管理员 admin 等, 见 tests/Talsanix.Tests/Data/seed.sql)
rm -f "$RUN/talsanix.db"
INIT=()
for f in 003_TalsanixWebErpCore/Database/Schema/*.sql tests/Talsanix.Tests/Data/seed.sql; do [ -f "$f" ] && INIT+=(--init "$f"); done
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll --port $SQL_PORT --data "$RUN/talsanix.db" "${INIT[@]}" > "$RUN/sqlserver.log" 2>&1 &
echo $! >> "$RUN/pids"
for i in $(seq 1 100); do grep -q "^listening" "$RUN/sqlserver.log" && break; sleep 0.2; done

# 外部服务的替身 (stubs/OutsideServices): IP 定位 8091, JMessage IM 8092, S3/MinIO 8093, JPush 8094 (端口与 site/Web.config 一致)
D=stubs/OutsideServices/bin/Debug/net10.0/OutsideServices.dll
dotnet $D iploc --port 8091 --table stubs/OutsideServices/iploc.csv > "$RUN/iploc.log" 2>&1 & echo $! >> "$RUN/pids"
dotnet $D jmessage --port 8092 --appkey talsanix-appkey --secret talsanix-secret > "$RUN/jmessage.log" 2>&1 & echo $! >> "$RUN/pids"
dotnet $D jpush --port 8094 > "$RUN/jpush.log" 2>&1 & echo $! >> "$RUN/pids"
dotnet $D s3 --port 8093 --access-key talsanix --secret-key talsanix-minio-secret --bucket talsanix > "$RUN/s3.log" 2>&1 & echo $! >> "$RUN/pids"

# 网站
sed -e "s|@RUN@|$RUN|g" -e "s|@SITE@|$SITE|g" -e "s|@PORT@|$SITE_PORT|g" -e "s|@FCGI@|$FCGI_PORT|g" "$SITE/nginx.conf.in" > "$RUN/nginx.conf"
fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
echo $! >> "$RUN/pids"
nginx -c "$RUN/nginx.conf" > "$RUN/nginx.log" 2>&1 &
echo $! >> "$RUN/pids"
for i in $(seq 1 150); do [ "$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$SITE_PORT/Api/ModuleAjaxApi.ashx")" = 200 ] && break; sleep 0.2; done
echo "Talsanix: http://127.0.0.1:$SITE_PORT/  (例: curl 'http://127.0.0.1:$SITE_PORT/Api/ModuleAjaxApi.ashx?method=...')"
