/*
 * Fills a month-to-places dictionary with preview sample destinations. CopyPlaces first gives keys
 * 1 to 12 fresh empty lists, then each Add call builds one TravelHandbookPlaceData with a
 * "preview_" prefixed Id and the shared landscape sprite, and puts that single instance into every
 * month it lists. The recommendedMonths string is display text only; the trailing month numbers
 * decide where the place appears.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QFramework.Example
{
	internal static class TravelHandbookExampleData
	{
		public static void CopyPlaces(Dictionary<int, List<TravelHandbookPlaceData>> months, Sprite landscape)
		{
			// Replacing the lists keeps repeated calls from duplicating entries; keys outside 1 to
			// 12 are left as they are.
			for (int month = 1; month <= 12; month++)
				months[month] = new List<TravelHandbookPlaceData>();
			Add(months, landscape, "laomendong", "china", "nanjing", "南 京 · 中 国", "等风穿过小巷，\n去青砖黛瓦间寻一段旧时光。", "小巷转过几道弯，喧闹声渐渐远了，阳光还在墙头。", "老门东", "1—12", true, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12);
			Add(months, landscape, "qinhuai", "china", "nanjing", "南 京 · 中 国", "沿着秦淮河慢慢走，\n等两岸的灯一盏盏亮起来。", "桥边买一份热乎的小吃，再看游船把灯影揉进水里。", "秦淮河", "1—3 9—12", false, 1, 2, 3, 9, 10, 11, 12);
			Add(months, landscape, "zijinshan", "china", "nanjing", "南 京 · 中 国", "走进山里的绿荫，\n把午后留给树梢和微风。", "顺着石阶走一段，找个安静的地方坐下，听树叶沙沙响。", "紫金山", "4—8", false, 4, 5, 6, 7, 8);
			Add(months, landscape, "gugong", "china", "beijing", "北 京 · 中 国", "红墙映着晴空，\n走过一座座安静的院落。", "抬头看看屋檐上的小兽，转角又是另一片光影。", "故宫", "1—5 9—12", true, 1, 2, 3, 4, 5, 9, 10, 11, 12);
			Add(months, landscape, "yiheyuan", "china", "beijing", "北 京 · 中 国", "沿着长廊去湖边，\n借一阵清风消磨夏日。", "水面晃着细碎的光，远处的小船慢慢经过石桥。", "颐和园", "4—10", false, 4, 5, 6, 7, 8, 9, 10);
			Add(months, landscape, "shouxihu", "china", "yangzhou", "扬 州 · 中 国", "柳枝轻轻拂过水面，\n春天就藏在这一路花影里。", "走走停停，过一座小桥，再去吃一笼刚出锅的包子。", "瘦西湖", "3—6", false, 3, 4, 5, 6);
			Add(months, landscape, "grassland", "china", "hohhot", "呼 和 浩 特 · 中 国", "去看草原上的云，\n让风把一天吹得慢一点。", "一路望向远处，草地起伏，云影也跟着缓缓移动。", "草原漫游", "6—9", true, 6, 7, 8, 9);
			Add(months, landscape, "seine", "france", "paris", "巴 黎 · 法 国", "沿塞纳河散个步，\n在街角找一家小小的咖啡馆。", "坐在窗边看行人经过，等杯中的热气一点点散去。", "塞纳河", "1—12", false, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12);
			Add(months, landscape, "montmartre", "france", "paris", "巴 黎 · 法 国", "顺着坡道往上走，\n屋顶和远方渐渐铺满视线。", "路边画摊摆着彩色的画，挑一张喜欢的，夹进旅行手册。", "蒙马特", "4—10", true, 4, 5, 6, 7, 8, 9, 10);
			Add(months, landscape, "rome", "italy", "rome", "罗 马 · 意 大 利", "穿过石板铺成的小路，\n去广场边听一会儿喷泉。", "买一支冰淇淋，在暖暖的阳光里，慢慢走回住处。", "罗马假日", "1—12", false, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12);
			Add(months, landscape, "athens", "greece", "athens", "雅 典 · 希 腊", "等夕阳落在石柱上，\n看城市染上一层温柔的金色。", "傍晚的风凉下来，街边餐桌陆续坐满了聊天的人。", "卫城日落", "3—6 9—11", false, 3, 4, 5, 6, 9, 10, 11);
		}
		/// <summary>
		/// Each visible month must be a key already in months, or the indexer throws
		/// KeyNotFoundException.
		/// </summary>
		private static void Add(Dictionary<int, List<TravelHandbookPlaceData>> months, Sprite landscape, string id, string countryId, string cityId, string location, string title, string description, string tag, string recommendedMonths, bool bookmarked, params int[] visibleMonths)
		{
			var place = new TravelHandbookPlaceData { Id = "preview_" + id, CountryId = countryId, CityId = cityId, Location = location, Title = title, Description = description, Tag = tag, RecommendedMonths = recommendedMonths, Landscape = landscape, IsBookmarked = bookmarked };
			// The same instance goes into every list; laomendong sits in all 12 months, so setting
			// IsBookmarked through one month shows in all of them.
			foreach (var month in visibleMonths) months[month].Add(place);
		}
	}
}
