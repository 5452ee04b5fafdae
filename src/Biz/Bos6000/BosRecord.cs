/*
 * Two shapes of a weld row. BosOriginRecord is read from the BOS6000 weld table. BosRecord is
 * stored in the host database with the same field names plus Vin, so the module's mapper can copy
 * one into the other.
 */
using LinqToDB.Mapping;

namespace Biz.Bos6000
{
    /// <summary>
    /// BOS6000焊接表中的一行
    /// </summary>
    public class BosOriginRecord
    {
        /// <summary>
        /// Ids grow with each new row. BosService reads only rows whose Id is above the highest one
        /// it has already seen for its timer.
        /// </summary>
        public int Id { get; set; }
        public string TimerName { get; set; } = string.Empty;
        public string SpotName { get; set; } = string.Empty;
        /// <summary>
        /// 预热电流
        /// </summary>
        public double? IActual1 { get; set; }
        /// <summary>
        /// 焊接电流
        /// </summary>
        public double? IActual2 { get; set; }
        public double? WeldTimeActualValue { get; set; }
        public double? VoltageActualValue { get; set; }
        public DateTime WeldTime { get; set; }
    }

    /// <summary>
    /// 点焊记录，本模块的数据表，字段与BosOriginRecord同名以便映射
    /// </summary>
    public class BosRecord
    {
        [PrimaryKey, Identity]
        public int Id { get; set; }
        /// <summary>
        /// The source row has no Vin. BosService sets it to the part code of the current cycle
        /// after mapping.
        /// </summary>
        public string Vin { get; set; } = string.Empty;
        public string TimerName { get; set; } = string.Empty;
        public string SpotName { get; set; } = string.Empty;
        public double? IActual1 { get; set; }
        public double? IActual2 { get; set; }
        public double? WeldTimeActualValue { get; set; }
        public double? VoltageActualValue { get; set; }
        public DateTime WeldTime { get; set; }
    }
}
