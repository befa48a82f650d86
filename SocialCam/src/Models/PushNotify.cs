using System.Threading.Tasks;
using Newtonsoft.Json;
using SocialCam.ViewModels;
using Xamarin.Forms;

namespace SocialCam.Models
{
    /// <summary>
    /// The phone's push registration id, kept as JSON in the local setting "PushRegId" and handed
    /// to the hub ("UpdateThisInfo", ManagePushReg) until the hub has taken it.
    /// </summary>
    public class PushNotify
    {
        public string RegId { get; set; }

        /// <summary>
        /// True while the hub has not taken RegId yet.
        /// </summary>
        public bool NeedToPushUpdate { get; set; }

        /// <summary>
        /// Called with the id the push service gave this phone; a new id is stored and sent.
        /// </summary>
        public async Task ManagePushRegId(string regId)
        {
            if (regId != RegId)
            {
                RegId = regId;
                NeedToPushUpdate = true;
                Persist();
            }
            await PushUpdateRegId();
        }

        /// <summary>
        /// Sends RegId when it is due and the hub is connected; otherwise it stays due.
        /// </summary>
        public async Task PushUpdateRegId()
        {
            var client = MainViewModel.Client;
            if (!NeedToPushUpdate || string.IsNullOrWhiteSpace(RegId) || client == null || !client.IsConnected)
                return;
            var ans = await client.SendToServer<TransactionArgs>("UpdateThisInfo", InvokMethod.ManagePushReg, RegId);
            if (ans != null && ans.IsSuccess)
            {
                NeedToPushUpdate = false;
                Persist();
            }
        }

        void Persist()
        {
            DependencyService.Get<IPreference>().UpdateLocalSetting("PushRegId", JsonConvert.SerializeObject(this));
        }
    }
}
