/*
 * Shapes that describe ERP modules. ErpModuleDto identifies a module by its module and menu ids,
 * and ErpModuleDescriptionDto adds field and parameter lists plus a key field. ErpModuleCommand
 * selects a module under a given data source. ErpModuleDetailDto holds per-detail display
 * settings.
 */
using System;
using System.Collections.Generic;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    public class ErpModuleDto
    {
        public string ModuleId { get; set; }
        public string MenuId { get; set; }
        public string Name { get; set; }
    }

    public sealed class ErpModuleFieldDto
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string DataType { get; set; }
        public bool Nullable { get; set; }
    }

    public sealed class ErpModuleParameterDto
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public bool Required { get; set; }
        /// <summary>
        /// Typed as object, so nothing here checks the default against the Type string.
        /// </summary>
        public object DefaultValue { get; set; }
    }

    public sealed class ErpModuleDescriptionDto : ErpModuleDto
    {
        /// <summary>
        /// Both lists start empty, so a description with no fields or parameters serializes as
        /// empty lists rather than null.
        /// </summary>
        public ErpModuleDescriptionDto()
        {
            Fields = new List<ErpModuleFieldDto>();
            Parameters = new List<ErpModuleParameterDto>();
        }

        public IList<ErpModuleFieldDto> Fields { get; set; }
        public IList<ErpModuleParameterDto> Parameters { get; set; }
        public string KeyField { get; set; }
    }

    public sealed class ErpModuleCommand
    {
        public Guid DataSourceId { get; set; }
        public string ModuleId { get; set; }
        public string MenuId { get; set; }
    }

    public sealed class ErpModuleDetailDto
    {
        public int DetailId { get; set; }
        public string Name { get; set; }
        public string Library { get; set; }
        public int DetailType { get; set; }
        public bool AutoRefresh { get; set; }
        /// <summary>
        /// A plain int with no range enforced here; it is 0 when unset.
        /// </summary>
        public int RefreshSeconds { get; set; }
        public int DisplayRows { get; set; }
    }
}
