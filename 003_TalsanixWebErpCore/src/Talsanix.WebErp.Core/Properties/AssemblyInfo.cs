using System.Runtime.CompilerServices;

// 数据接口(Talsanix.Data.Api)的接口说明读取菜单按钮(SysPoPupMenuBtn)的内部成员
[assembly: InternalsVisibleTo("Talsanix.Data.Api")]
