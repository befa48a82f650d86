/*
 * Sizes a camera preview so it keeps a width:height ratio. SetAspectRatio stores the ratio and
 * asks for a new layout. OnMeasure then takes the largest size of that ratio that fits what the
 * parent offers, shrinking one side. While either part of the ratio is zero, it takes the whole
 * offer.
 */
using Android.Content;
using Android.Views;

namespace SocialCam.Droid
{
    /// <summary>
    /// TextureView that keeps the width:height ratio given to SetAspectRatio when it is measured, so the camera
    /// preview is not stretched.
    /// </summary>
    public class AutoFitTextureView : TextureView
    {
        private int mRatioWidth = 0;
        private int mRatioHeight = 0;

        public AutoFitTextureView(Context context) : base(context)
        {
        }

        public void SetAspectRatio(int width, int height)
        {
            if (width < 0 || height < 0)
                throw new System.ArgumentException("Size cannot be negative.");
            mRatioWidth = width;
            mRatioHeight = height;
            RequestLayout();
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            int width = MeasureSpec.GetSize(widthMeasureSpec);
            int height = MeasureSpec.GetSize(heightMeasureSpec);
            // Zero in either part, as at start or after SetAspectRatio(0, 0), means there is no
            // ratio. With a ratio of 640:480 and an offer of 1080 x 1920, 1080 < 1920 * 640 / 480
            // = 2560, so the width stays 1080 and the height becomes 1080 * 480 / 640 = 810.
            if (mRatioWidth == 0 || mRatioHeight == 0)
            {
                SetMeasuredDimension(width, height);
            }
            else if (width < (float)height * mRatioWidth / mRatioHeight)
            {
                SetMeasuredDimension(width, width * mRatioHeight / mRatioWidth);
            }
            else
            {
                SetMeasuredDimension(height * mRatioWidth / mRatioHeight, height);
            }
        }
    }
}
