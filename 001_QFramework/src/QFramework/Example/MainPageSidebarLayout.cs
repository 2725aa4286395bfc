/*
 * Shifts one set of rect transforms left as a sidebar gives up width, and stretches another set
 * into the freed room. The constructor records each node's horizontal position or edge insets as
 * the expanded baseline. Apply always offsets from that baseline rather than from the current
 * values, so repeated calls with the same widths give the same layout instead of adding up.
 */
using System;
using UnityEngine;

namespace QFramework.Example
{
    /// <summary>
    /// 侧栏折叠时，占位区、主图和底部信息区作为一个整体左移。
    /// </summary>
    internal sealed class MainPageSidebarLayout
    {
        readonly RectTransform[] mMoving;
        readonly RectTransform[] mStretching;
        readonly float[] mExpandedPositions;
        readonly float[] mExpandedLeftInsets;
        readonly float[] mExpandedRightInsets;

        public MainPageSidebarLayout(RectTransform[] moving, RectTransform[] stretching)
        {
            mMoving = moving ?? Array.Empty<RectTransform>();
            mStretching = stretching ?? Array.Empty<RectTransform>();
            mExpandedPositions = new float[mMoving.Length];
            mExpandedLeftInsets = new float[mStretching.Length];
            mExpandedRightInsets = new float[mStretching.Length];

            for (var i = 0; i < mMoving.Length; i++)
            {
                // Null entries are rejected here because Apply indexes every element without
                // checking.
                if (mMoving[i] == null) throw new InvalidOperationException("侧栏内容移动节点未绑定。");
                mExpandedPositions[i] = mMoving[i].anchoredPosition.x;
            }

            for (var i = 0; i < mStretching.Length; i++)
            {
                if (mStretching[i] == null) throw new InvalidOperationException("侧栏内容伸展节点未绑定。");
                mExpandedLeftInsets[i] = mStretching[i].offsetMin.x;
                mExpandedRightInsets[i] = mStretching[i].offsetMax.x;
            }
        }

        /// <summary>
        /// Example: a moving node recorded at x=120 with releasedWidth 80 goes to x=40, and a
        /// stretching node's left edge moves 80 left while its right edge moves out by
        /// rightReleasedWidth; passing 0 for both restores the recorded layout.
        /// </summary>
        public void Apply(float releasedWidth, float rightReleasedWidth = 0f)
        {
            for (var i = 0; i < mMoving.Length; i++)
            {
                var position = mMoving[i].anchoredPosition;
                position.x = mExpandedPositions[i] - releasedWidth;
                mMoving[i].anchoredPosition = position;
            }

            for (var i = 0; i < mStretching.Length; i++)
            {
                var left = mStretching[i].offsetMin;
                left.x = mExpandedLeftInsets[i] - releasedWidth;
                mStretching[i].offsetMin = left;

                var right = mStretching[i].offsetMax;
                right.x = mExpandedRightInsets[i] + rightReleasedWidth;
                mStretching[i].offsetMax = right;
            }
        }
    }
}
