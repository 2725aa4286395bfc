/*
 * Fits a pop-up root over a window frame so that it matches the frame's size, centre, rotation and
 * world scale. The constructor snapshots the root's layout and the widths of the optional band and
 * message. Bind records the owner and frame, restores that snapshot, then syncs. Sync re-applies
 * the fit each time it is called, and IsValid turns false once a bound owner or frame is destroyed
 * or inactive. The static Resolve and CaptureNotificationFrame find a frame from an owner or from
 * the launch or main window now showing.
 */
using UnityEngine;
using TDPet;

namespace QFramework.Example
{
	internal sealed class UIPopupFrameFollow
	{
		private readonly RectTransform mRoot;
		private readonly RectTransform mBand;
		private readonly RectTransform mMessage;
		private readonly float mMessageWidth;
		private readonly Vector2 mAnchorMin;
		private readonly Vector2 mAnchorMax;
		private readonly Vector2 mPivot;
		private readonly Vector2 mSize;
		private readonly Vector3 mPosition;
		private readonly Vector3 mScale;
		private readonly Quaternion mRotation;
		private readonly float mBandWidth;
		private UIPanel mOwner;
		private RectTransform mFrame;
		private bool mHasOwner;
		private bool mHasFrame;

		public UIPopupFrameFollow(RectTransform root, RectTransform band = null, RectTransform message = null)
		{
			mRoot = root;
			mBand = band;
			mMessage = message;
			mMessageWidth = message != null ? message.rect.width : 0f;
			mAnchorMin = root.anchorMin;
			mAnchorMax = root.anchorMax;
			mPivot = root.pivot;
			mSize = root.sizeDelta;
			mPosition = root.anchoredPosition3D;
			mScale = root.localScale;
			mRotation = root.localRotation;
			mBandWidth = band != null ? band.rect.width : 0f;
		}

		public void Bind(UIPanel owner, RectTransform frame)
		{
			mOwner = owner;
			// ReferenceEquals records whether anything was bound at all, because Unity's == null
			// is also true for destroyed objects; IsValid needs to tell "never bound" apart from
			// "destroyed".
			mHasOwner = !ReferenceEquals(owner, null);
			mFrame = frame != null ? frame : Resolve(owner);
			mHasFrame = !ReferenceEquals(mFrame, null);
			// Restoring first means each rebind starts from the authored layout, not from the
			// previous frame's fit.
			Restore();
			Sync();
		}

		/// <summary>
		/// An owner or frame that was never bound counts as valid; e.g. with no owner and no frame
		/// found, IsValid is true and Sync does nothing.
		/// </summary>
		public bool IsValid => (!mHasOwner || mOwner != null && mOwner.gameObject.activeInHierarchy) && (!mHasFrame || mFrame != null && mFrame.gameObject.activeInHierarchy);

		public void Sync()
		{
			if (!IsValid || mFrame == null) return;
			Apply(mRoot, mFrame);
			// Message width is capped at its snapshot width and at the frame width minus 80, never
			// below zero; e.g. a 600 snapshot in a 500 frame gives 420, and a 60 frame gives 0.
			if (mMessage != null) mMessage.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Min(mMessageWidth, Mathf.Max(0f, mFrame.rect.width - 80f)));
			if (mBand != null) mBand.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, mFrame.rect.width);
		}

		private void Restore()
		{
			if (mMessage != null) mMessage.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, mMessageWidth);
			mRoot.anchorMin = mAnchorMin;
			mRoot.anchorMax = mAnchorMax;
			mRoot.pivot = mPivot;
			mRoot.sizeDelta = mSize;
			mRoot.anchoredPosition3D = mPosition;
			mRoot.localScale = mScale;
			mRoot.localRotation = mRotation;
			if (mBand != null) mBand.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, mBandWidth);
		}

		public static void Apply(RectTransform root, RectTransform frame)
		{
			// With pivot and anchors centred, sizeDelta equals the rect size and position marks
			// the centre.
			root.pivot = root.anchorMin = root.anchorMax = new Vector2(.5f, .5f);
			root.sizeDelta = frame.rect.size;
			root.rotation = frame.rotation;
			// The frame's world scale is divided by the parent's, so the root ends up with the
			// same world scale; e.g. frame 2 under parent 0.5 gives 4. A zero parent axis uses the
			// frame scale as is to avoid dividing by zero.
			var parentScale = root.parent != null ? root.parent.lossyScale : Vector3.one;
			var scale = frame.lossyScale;
			root.localScale = new Vector3(
				Mathf.Approximately(parentScale.x, 0f) ? scale.x : scale.x / parentScale.x,
				Mathf.Approximately(parentScale.y, 0f) ? scale.y : scale.y / parentScale.y,
				Mathf.Approximately(parentScale.z, 0f) ? scale.z : scale.z / parentScale.z);
			// Uses the frame rect's centre in world space, since the frame's own pivot need not be
			// centred.
			root.position = frame.TransformPoint(frame.rect.center);
		}

		public static RectTransform Resolve(UIPanel owner) => ResolveWindowFrame(owner) ?? CaptureNotificationFrame();

		private static RectTransform ResolveWindowFrame(UIPanel owner)
		{
			if (owner == null) return null;
			// Launch panels use the parent of their ModalLayer; other owners use a
			// TopRightWidget's WindowFrame, found even on inactive children.
			if (owner is UIPanelLaunchOfficial official)
				return official.ModalLayer.parent as RectTransform;
			if (owner is UIPanelLaunchSteam steam)
				return steam.ModalLayer.parent as RectTransform;
			var topRight = owner.GetComponentInChildren<TopRightWidget>(true);
			return topRight != null && topRight.WindowFrame != null ? topRight.WindowFrame : null;
		}

		public static RectTransform CaptureNotificationFrame()
		{
			// An active launch panel wins; otherwise the active page or main window is used when
			// it is not minimized, else null.
			var active = LaunchLoginEntry.ActivePanel;
			if (active != null && active.gameObject.activeInHierarchy)
				return ResolveWindowFrame(active);

			var main = UIKit.GetPanel<UIMainNew>();
			if (main != null && !main.IsWindowMinimized)
			{
				var page = main.ActiveWindowPage;
				if (page != null && page.gameObject.activeInHierarchy) return ResolveWindowFrame(page);
				if (main.gameObject.activeInHierarchy) return ResolveWindowFrame(main);
			}
			return null;
		}
	}
}
