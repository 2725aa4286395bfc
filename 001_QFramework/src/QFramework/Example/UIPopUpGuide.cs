/*
 * Shows a paged guide for one topic over an owner panel, fitted to that owner's window frame. Open
 * refuses a missing or inactive owner. OnOpen binds the frame follower, loads the topic's pages
 * from the catalog, starts at the first page and marks the topic seen when it has pages. Previous
 * and Next move through the pages and RefreshPage redraws every widget, while LateUpdate closes
 * the pop-up once the owner or frame is gone or hidden and otherwise refits it.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace QFramework.Example
{
	public sealed class UIPopUpGuideData : UIPanelData
	{
		public GuideTopic Topic; public UIPanel Owner;
	}

	public class UIPopUpGuide:UIPanel
	{
		private readonly UIBackNavigation mBack=new UIBackNavigation();
		[SerializeField] private GuideCatalog mCatalog;
		private GuidePage[] mPages; private int mPage; private UIPopupFrameFollow mFollow;
		public const string Name = "UIPopUpGuide";
		[SerializeField] public Button BtnClose;
		[SerializeField] public Image ImgGuide;
		[SerializeField] public RectTransform Placeholder;
		[SerializeField] public TextMeshProUGUI TmpPlaceholderTitle;
		[SerializeField] public Button BtnPrevious;
		[SerializeField] public Button BtnNext;
		[SerializeField] public TextMeshProUGUI TmpNext;
		[SerializeField] public TextMeshProUGUI TmpPage;
		[SerializeField] public TextMeshProUGUI TmpDots;
		private UIPopUpGuideData mPrivateData;

		public static UIPopUpGuide Open(GuideTopic topic, UIPanel owner)
		{
			// Returns null without opening anything for a null or inactive owner; an inactive
			// owner would make the follower invalid, so LateUpdate would close the pop-up at once.
			if (owner == null || !owner.gameObject.activeInHierarchy) return null;
			return UIKit.OpenPanel<UIPopUpGuide>(new UIPopUpGuideData{ Topic=topic, Owner=owner });
		}
		/// <summary>
		/// The follower is built before any Bind so it snapshots the authored layout; these
		/// listeners are removed in OnBeforeDestroy, not in OnClose.
		/// </summary>
		protected override void OnInit(IUIData uiData = null) { mFollow=new UIPopupFrameFollow((RectTransform)transform); BtnClose.onClick.AddListener(CloseSelf); BtnPrevious.onClick.AddListener(Previous); BtnNext.onClick.AddListener(Next); }
		protected override void OnOpen(IUIData uiData = null)
		{
			// A null frame lets Bind resolve the owner's window frame, with the notification frame
			// as the fallback.
			mData=uiData as UIPopUpGuideData; mFollow.Bind(mData.Owner,null); mPages=mCatalog.GetPages(mData.Topic); mPage=0; RefreshPage(); transform.SetAsLastSibling();
			if (mPages!=null && mPages.Length>0) GameApp.Interface.GetSystem<LocalGuideSystem>().MarkSeen(mData.Topic);
		}
		private void Previous() { if (mPage>0){ mPage--; RefreshPage(); } }
		/// <summary>
		/// Closes instead of advancing on the last page or when there are no pages; e.g. with 3
		/// pages, Next at index 2 closes.
		/// </summary>
		private void Next() { if (mPages==null || mPage>=mPages.Length-1) CloseSelf(); else { mPage++; RefreshPage(); } }
		private void RefreshPage()
		{
			int count=mPages==null?0:mPages.Length; var page=count>0?mPages[mPage]:null;
			// English picks EnglishImage and every other language picks Image; the image is
			// disabled when no sprite is found, so the placeholder shows in its place.
			ImgGuide.sprite=page==null?null:(GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value == LanguageType.English ? page.EnglishImage : page.Image); ImgGuide.enabled=ImgGuide.sprite!=null;
			Placeholder.gameObject.SetActive(ImgGuide.sprite==null);
			// A TitleId is looked up through LanKit, otherwise the raw Title is shown; with no
			// page the generic guide.image text is used.
			TmpPlaceholderTitle.text=page==null?LanKit.GetLan("guide.image"):(string.IsNullOrEmpty(page.TitleId)?page.Title:LanKit.GetLan(page.TitleId));
			TmpPage.text=count>0?string.Format("{0} / {1}",mPage+1,count):"";
			TmpDots.text="";
			// One dot per page, with the current page drawn in its own color.
			for(int i=0;i<count;i++) TmpDots.text+=i==mPage?"<color=#C99A53>●</color> ":"<color=#CFC3B9>●</color> ";
			// Navigation, counter and dots show only with two or more pages; on the last page the
			// Next label reads common.gotIt.
			BtnPrevious.gameObject.SetActive(count>1); BtnPrevious.interactable=mPage>0; BtnNext.gameObject.SetActive(count>1); TmpNext.text=mPage>=count-1?LanKit.GetLan("common.gotIt"):LanKit.GetLan("guide.next"); TmpDots.gameObject.SetActive(count>1); TmpPage.gameObject.SetActive(count>1);
		}
		/// <summary>
		/// Guards against a LateUpdate that runs before OnInit has built the follower.
		/// </summary>
		private void LateUpdate() { if (mFollow==null) return; if (!mFollow.IsValid) CloseSelf(); else mFollow.Sync(); }
		private void Update() { mBack.Handle(this,BtnClose,true); }
		protected override void OnClose() { mPages=null; }
		protected override void OnBeforeDestroy() { BtnClose.onClick.RemoveListener(CloseSelf); BtnPrevious.onClick.RemoveListener(Previous); BtnNext.onClick.RemoveListener(Next); base.OnBeforeDestroy(); }
		protected override void ClearUIComponents() { BtnClose=null; ImgGuide=null; Placeholder=null; TmpPlaceholderTitle=null; BtnPrevious=null; BtnNext=null; TmpNext=null; TmpPage=null; TmpDots=null; mData=null; }
		public UIPopUpGuideData Data => mData;
		private UIPopUpGuideData mData {
			get => mPrivateData??(mPrivateData=new UIPopUpGuideData());
			set { mUIData=value; mPrivateData=value; }
		}
	}
}
