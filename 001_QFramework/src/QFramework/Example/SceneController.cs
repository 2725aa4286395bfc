/*
 * Scene component that holds the transform anchors for the screen UI and the pet, and moves the
 * pet node between them. Default looks up the instance lazily with FindObjectOfType and caches it.
 * Unity's null check treats a destroyed object as null, so the cache is looked up again after
 * destruction.
 */
using UnityEngine;
using UnityEngine.Events;
using QFramework;

namespace QFramework.Example
{
	public class SceneController : ViewController
	{
		private static SceneController mDefault;
		public static SceneController Default
		{
			get
			{
				if (mDefault == null)
				{
					mDefault = FindObjectOfType<SceneController>();
				}
				return mDefault;
			}
		}

		public Transform ScreenUIPos;
		public Transform NodeOrigin;
		public Transform PetNode;
		public Transform PetPos_Init;
		public Transform UIPos_Init;

		public Transform NodeLeft;
		public Transform NodeRight;
		public Transform NodeBottom;
		public Transform NodeTop;

		public void SetPetNodePosition(Vector3 position)
		{
			if (PetNode == null)
			{
				return;
			}

			PetNode.position = position;
		}

		/// <summary>
		/// Copies the chosen anchor's x and y but keeps the pet's current z, so its depth is
		/// unchanged. An unassigned anchor, or a value outside the enum, leaves the pet where it
		/// is.
		/// </summary>
		public void SwitchPetNodeFixedPosition(EPetNodePosition position, bool bStayWorldPos = false)
		{
			if (PetNode == null)
			{
				return;
			}

			Transform targetNode = null;
			switch (position)
			{
				case EPetNodePosition.Init:
					targetNode = NodeOrigin;
					break;
				case EPetNodePosition.Left:
					targetNode = NodeLeft;
					break;
				case EPetNodePosition.Right:
					targetNode = NodeRight;
					break;
				case EPetNodePosition.Bottom:
					targetNode = NodeBottom;
					break;
				case EPetNodePosition.Top:
					targetNode = NodeTop;
					break;
			}

			if (targetNode == null)
			{
				return;
			}

			var targetPosition = targetNode.position;
			targetPosition.z = PetNode.position.z;
			PetNode.position = targetPosition;
		}

		public enum EPetNodePosition
		{
			Init,
			Left,
			Right,
			Bottom,
			Top,
		}

	}
}
