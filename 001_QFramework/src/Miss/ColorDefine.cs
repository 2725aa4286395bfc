/*
 * Maps four ColorType values to hex color strings through the indexer. Any other value,
 * ColorType.None included, throws KeyNotFoundException on lookup, so callers must filter it out
 * first.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace Miss
{
    public class ColorDefine
    {
        /// <summary>
        /// 颜色配置
        /// </summary>
        public string this[ColorType type]
        {
            get
            {
                return ColorDic[type];
            }
        }

        /// <summary>
        /// 颜色字典
        /// </summary>
        private readonly Dictionary<ColorType, string> ColorDic = new Dictionary<ColorType, string>
        {
            {ColorType.LanSe,"#3299CC" },
            {ColorType.HongSe,"#FF0000" },
            {ColorType.HuangSe,"#FFFF00" },
            {ColorType.ShenLv,"#6B8E23" },
        };
    }
}
