/*
 * Brings the database up to the program's level by running ordered groups of update methods, each
 * group tied to a numeric version segment. CheckUpdate first asks CheckUpdateVersion whether the
 * WebVersion update applies, then takes a snapshot of the database version dataVer. It then passes
 * each segment's gate result and its methods to ExecuteUpdateSteps, in ascending segment order.
 * ExecuteUpdateSteps runs one group, logs and absorbs any failing step, and reports whether all of
 * them succeeded. The results are combined so that later segments still run after an earlier
 * failure, and the program version is saved under WebVersion only when every segment succeeded.
 */
using System;
using System.Runtime.CompilerServices;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.Web.Core.Log;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    /// <summary>
    /// 数据库脚本升级
    /// </summary>
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {
        /// <summary>
        /// Runs one version segment's update methods and returns true only if none of them threw. A
        /// segment that is gated off, or whose list is null or empty, counts as success, so callers
        /// can fold its result into a running total without special cases. versionTag is used only
        /// in the log message.
        /// </summary>
        protected bool ExecuteUpdateSteps(bool shouldRun, string versionTag, params Action[] updateActions)
        {
            if (!shouldRun || updateActions == null || updateActions.Length == 0)
                return true;

            // Starts true and is only ever cleared, so one failing step makes the whole segment
            // report false while the loop still goes on to the remaining steps.
            bool result = true;
            // Steps run strictly in array order, which is the order the methods are written in at
            // the call site in CheckUpdate.
            foreach (var action in updateActions)
            {
                // Null entries are skipped and do not count as failures.
                if (action == null) continue;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The exception is swallowed after logging. It does not stop later steps of
                    // this segment, and the false result is what keeps CheckUpdate from saving the
                    // new version.
                    result = false;
                    // The log names the segment tag, the failing method through the delegate's
                    // Method.Name, and the dataVersion and version members, so the failed step can
                    // be matched to the database and program levels.
                    LoggerHandler.Error(this, $"数据库升级步骤失败，版本段:{versionTag}，步骤:{action.Method.Name}，当前库版本:{dataVersion}，程序版本:{version}", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// 升级数据库
        /// </summary>
        /// <returns></returns>
        public virtual bool CheckUpdate()
        {
            // Returns false without running any step when CheckUpdateVersion turns the WebVersion
            // update down. Otherwise the return value says whether every segment below succeeded.
            if (CheckUpdateVersion(version, "WebVersion"))
            {
                // verTag is a copy of dataVer taken before any step runs. The segments up to 1023
                // compare against this copy, while CanUpdVer reads dataVer again on every call.
                int verTag = dataVer;
                bool allSuccess = true;// 跟踪整体是否成功

                // The non-short-circuit &= on bool calls ExecuteUpdateSteps every time, so a
                // failure in one segment never skips later segments; it only keeps allSuccess
                // false. Segment 1000 runs when verTag is 1000 or lower and then executes all
                // nineteen listed methods in order.
                allSuccess &= ExecuteUpdateSteps(1000 >= verTag, "1000", UpdateSubSysTab, UpdateSysMenuTab, UpdateDllTab, UpdateBillTypeTab, UpdateDllTabDetail, UpdateWorkBookTab, UpdateNotificationTab, UpdateMessge, UpdateSystemOtherTab, UpdateField, UpdateBillField, UpdateView, UpdateFlowChartCfgTable, UpdateFirstPageTable, UpdateBITab, UpdateMobileCard, UpdateAttcCusSet, UpdateErrInfoTab, UpdateProductSpeciesTab);

                // 1002 also uses >=, so a database at exactly 1002 still runs UpdateSysTab. From
                // 1003 onward the test is strict, and a database already at a segment's number
                // skips that segment.
                allSuccess &= ExecuteUpdateSteps(1002 >= verTag, "1002", UpdateSysTab);

                // From here through 1023 a segment runs whenever the snapshot is below its number,
                // with no upper limit from Version. For verTag 1010, segments 1011 to 1023 run and
                // 1003 to 1010 do not.
                allSuccess &= ExecuteUpdateSteps(1003 > verTag, "1003", UpdateDlltabDetailFlowTab);

                allSuccess &= ExecuteUpdateSteps(1004 > verTag, "1004", UpdateAuditFlowTypeStepTab);

                allSuccess &= ExecuteUpdateSteps(1005 > verTag, "1005", UpdateCusModuleAddTpl);

                allSuccess &= ExecuteUpdateSteps(1006 > verTag, "1006", UpdatePopupMenu);

                allSuccess &= ExecuteUpdateSteps(1007 > verTag, "1007", UpdateDllTab_21429);

                // The six methods of this segment run in the listed order, and all of them run
                // even if an earlier one throws.
                allSuccess &= ExecuteUpdateSteps(1008 > verTag, "1008", UpdateAuditAttach, UpdateDlltabDetailFlowTab_210430, UpdateDllTabDetail_210430, UpdatePopupMenu_210507, UpdateDllTabDetail_210514, UpdateDlltabDetailFlowTab_210514);

                allSuccess &= ExecuteUpdateSteps(1009 > verTag, "1009", UpdateDllTab_210519, UpdateBillTab_210525);

                allSuccess &= ExecuteUpdateSteps(1010 > verTag, "1010", UpdateWorkBookTab_210527);

                allSuccess &= ExecuteUpdateSteps(1011 > verTag, "1011", UpdateDllTab_210610);

                allSuccess &= ExecuteUpdateSteps(1012 > verTag, "1012", UpdateDllTab_210624, UpdateSysTab_210630);

                allSuccess &= ExecuteUpdateSteps(1013 > verTag, "1013", UpdateMobileCard_210707);

                allSuccess &= ExecuteUpdateSteps(1014 > verTag, "1014", UpdateDllTab_210901, UpdateBillTypeTab_210901);

                allSuccess &= ExecuteUpdateSteps(1015 > verTag, "1015", UpdateWorkBookTab_210911);

                allSuccess &= ExecuteUpdateSteps(1016 > verTag, "1016", UpdateDllTabDetail_210914, UpdateAuditAttach_20210918, UpdateDlltabAttach_20210918);

                allSuccess &= ExecuteUpdateSteps(1017 > verTag, "1017", UpdateSystemdlltabChart_20210927);

                allSuccess &= ExecuteUpdateSteps(1018 > verTag, "1018", UpdateBillTab_211022);

                allSuccess &= ExecuteUpdateSteps(1019 > verTag, "1019", UpdateLogTab_20211027);

                allSuccess &= ExecuteUpdateSteps(1020 > verTag, "1020", UpdateEmployeetab_20210928, UpdateDllTab_202111122);

                allSuccess &= ExecuteUpdateSteps(1021 > verTag, "1021", UpdateLoginCfg);

                allSuccess &= ExecuteUpdateSteps(1022 > verTag, "1022", UpdateDllTab_20211129);

                allSuccess &= ExecuteUpdateSteps(1023 > verTag, "1023", UpdateDllTab_20211129a);

                // From 1024 on, CanUpdVer limits each segment to the range between the database
                // version and the program's Version. With dataVer 1020 and Version 1030, segments
                // 1024 through 1030 run and 1031 onward are skipped until Version is raised.
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1024), "1024", UpdateDllTabDetail_220114);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1025), "1025", UpdateSystemdlltabChart_20220208);

                // Several segment calls share this line, but each is still its own gated call,
                // evaluated left to right in ascending order.
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1026), "1026", UpdateDllTab_20220309); allSuccess &= ExecuteUpdateSteps(CanUpdVer(1027), "1027", UpdateMobileCard_220322); allSuccess &= ExecuteUpdateSteps(CanUpdVer(1028), "1028", UpdateDllTab_20220414); allSuccess &= ExecuteUpdateSteps(CanUpdVer(1029), "1029", UpdateDllTab_20220524);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1030), "1030", UpdateEmployeetab_20220617); allSuccess &= ExecuteUpdateSteps(CanUpdVer(1031), "1031", UpdateWorkBookTab_220704); allSuccess &= ExecuteUpdateSteps(CanUpdVer(1032), "1032", UpdatePopupMenu_220720);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1033), "1033", UpdatePopupMenu_220812); allSuccess &= ExecuteUpdateSteps(CanUpdVer(1034), "1034", UpdateDllFlow_220823); allSuccess &= ExecuteUpdateSteps(CanUpdVer(1035), "1035", UpdatePrintTab);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1036), "1036", UpdateMegToolLiknkTab_20220914); allSuccess &= ExecuteUpdateSteps(CanUpdVer(1037), "1037", UpdatePopupMenu_220929);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1038), "1038", UpdateDllTab_221024);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1039), "1039", UpdatePopupMenu_221123);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1040), "1040", UpdateEmployeetab_20221207);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1041), "1041", UpdateWorkbooktab_20230206);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1042), "1042", UpdateDllTab_20230209);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1043), "1043", UpdateFileTab20230224, UpdatebSysTab20230224);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1044), "1044", UpdateFieldTab_20230314);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1045), "1045", UpdateSysteTab_20230328);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1046), "1046", UpdateDllTab_20230406);
                // 1047
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1047), "1047", UpdateEmployeeTab_20230408);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1048), "1048", UpdateEmployeeTab_20230412);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1049), "1049", UpdateEmployeeTab_20230413);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1050), "1050", UpdateEmployeeTab_20230520);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1051), "1051", Update_20230522, UpdateComment_230612);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1052), "1052", Update_20230704);

                // Segment numbers are not contiguous: 1053 and 1054 do not appear. A database at
                // 1053 therefore fails the 1052 test and runs 1055 and later.
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1055), "1055", Update_202307011, Update_addGroupTab);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1056), "1056", Update_p_systemdlldetailtab);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1057), "1057", UpdateDllTab_231215);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1058), "1058", UpdateDllTab_240117);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1059), "1059", UpdateGroupTab_240120);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1060), "1060", UpdateWorkBookTab_240321);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1061), "1061", UpdateNotification_240412);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1062), "1062", Update_lookupWidth240420);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1063), "1063", Update_bookfontsize240426);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1064), "1064", Update_popupmenu240428);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1065), "1065", Update_popupmenu240522);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1066), "1066", UpdateDllTab_240617);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1067), "1067", UpdateDllTab_240619);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1068), "1068", UpdateSysteTab_20240625);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1069), "1069", UpdateCondition240807);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1070), "1070", Update_bookfontsize240815);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1071), "1071", UpdateSystemdlltabChart_20240820);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1074), "1074", Update_20240902);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1075), "1075", UpdateFieldTab_20240904);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1076), "1076", UpdateEmployeeTab_20240909);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1077), "1077", UpdateBmpType_20240913, UpdateNewBI_240824);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1078), "1078", Update_20241006);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1079), "1079", Update_20240920);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1080), "1080", UpdateDllTab_241025);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1081), "1081", UpdateBookColor_241101);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1082), "1082", UpdateDlltabAttach_20241104);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1084), "1084", Updatebusiness_241119);

                // Numbers jump here as well, since 1085 and 1086 are absent. CanUpdVer handles
                // this because it tests each number on its own rather than stepping through the
                // versions one by one.
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1087), "1087", Updatebusiness_24121101);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1088), "1088", UpdateSystemdlltabChart_20241225);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1091), "1091", UpdateSysMenuTab_250120, UpdateFiletab_250120);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1092), "1092", UpdateDllTabDetail_250426);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1093), "1093", UpdateWebUpdTab);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1094), "1094", UpdatePrintTab250507);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1095), "1095", Update_hintMsg250530);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1096), "1096", Update_attcField250609);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1097), "1097", UpdateBmpType_20250617);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1098), "1098", Updatetabflow_20250626);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1099), "1099", UpdateMobileCard_250701);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1100), "1100", UpdateDlltab_250704);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1101), "1101", UpdateDlltab_250707);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1102), "1102", UpdateDlltab_250711);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1103), "1103", UpdateDlltab_250719);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1104), "1104", UpdateMobileCard_250729);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1106), "1106", UpdateEmployeetab_20250904);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1107), "1107", Update_20251009);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1109), "1109", Updatepsystemdlltab_251024);

                // 1110 - 1120
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1110), "1110", Update_20251106);

                // These later segments follow the same rule: each runs once its number is above
                // dataVer and no higher than Version.
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1111), "1111", UpdateBusinessSchool_251128);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1112), "1112", UpdateDlltab_251217);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1113), "1113", UpdateDlltab_251218);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1115), "1115", Update_20260109);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1116), "1116", Update_20260112);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1117), "1117", UpdateCondition_251010, UpdateWxMsgTplTab);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1118), "1118", UpdateSystemTab_260202);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1119), "1119", UpdateDlltab_260202);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1120), "1120", UpdateCondition_260319);
                // 1121 - 1130
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1121), "1121", UpdatebillDataformat_260416);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1122), "1122", UpdateSystemTab_260421);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1129), "1129", UpdateDlltab_260516);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1131), "1131", UpdateSystemTab_260522_MinioPrefix);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1134), "1134", UpdateNotificationRingName_260527);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1135), "1135", UpdateDlltab_260529);
                // 1136
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1136), "1136", UpdateSystemTab_260422);
                // Both 1136 calls use the same gate, so both run or neither does. They behave like
                // one segment with two steps, and both are logged under tag 1136.
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1136), "1136", UpdateClientSaveCondTab_260612);

                // 1137
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1137), "1137", UpdateAuditChangeLog_260612);
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1138), "1138", UpdateDlltab_260617);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1139), "1139", UpdateSystemTab_260701);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1141), "1141", UpdateSystemTab_260703);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1142), "1142", UpdateSystemTab_260709);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1143), "1143", UpdateAppLabelPrintTab_260720);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1144), "1144", UpdateAppLabelPrintConstraints_260720);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1145), "1145", UpdateAuditSignature_260731);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1146), "1146", UpdateControlResultFields_260731);

                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1147), "1147", UpdateSystemDlltabDetail_260808);

                // 1148 is the highest segment listed. A Version above 1148 runs nothing beyond it,
                // and the saved version can still advance.
                allSuccess &= ExecuteUpdateSteps(CanUpdVer(1148), "1148", UpdateBigScreenSchema_260810);

                // The version is saved only when every segment succeeded. After any failure the
                // stored WebVersion stays as it was.
                if (allSuccess)
                    SaveUpdateVersion(version, "WebVersion");

                return allSuccess;
            }

            // Reached only when CheckUpdateVersion turned the update down. The return value alone
            // does not tell this case apart from a failed update.
            return false;
        }






        /// <summary>
        /// 能否升级到指定版本
        /// </summary>
        /// <param name="updVer"></param>
        /// <returns></returns>
        protected bool CanUpdVer(int updVer)
        {
            // Reads dataVer again on each call instead of using CheckUpdate's verTag snapshot. The
            // local variable takes the member's name.
            int dataVer = this.dataVer;

            // True only for a segment above the database version and no higher than the program's
            // Version. For example, with dataVer 1100 and Version 1148, 1100 gives false, 1101
            // gives true and 1149 gives false.
            return updVer > dataVer && updVer <= Version;
        }

    }
}
