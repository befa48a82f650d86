namespace SocialCam.DataObjects
{
    /// <summary>
    /// A tap on the camera preview, in texture-view pixels.
    /// </summary>
    public class TapPt
    {
        public float x { get; set; }

        public float y { get; set; }
    }
}
