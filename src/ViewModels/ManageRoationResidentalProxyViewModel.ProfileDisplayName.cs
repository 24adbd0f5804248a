/*
 * Builds a display label for a profile directory from its parsed JSON: the first account's full
 * name and the profile name are combined when both exist, otherwise either one alone is used,
 * otherwise the directory name, and the "Default" directory gets a marker.
 */
using System.ComponentModel;
using ObsaVan.Models;

namespace ObsaVan.ViewModels
{
    public partial class ManageRoationResidentalProxyViewModel : INotifyPropertyChanged, IProxyViewModel
    {
        internal static string GetProfileDisplayName(dynamic jsonObject, string dirName)
        {
            // The directory name is the fallback when the JSON is null or both names are missing
            // or empty.
            string profileDisplayName = dirName;
            string profileName = null;
            string accountName = null;

            // Lấy tên profile nếu có
            if (jsonObject != null && jsonObject.profile != null && jsonObject.profile.name != null)
            {
                profileName = jsonObject.profile.name.ToString();
            }

            // Lấy họ tên từ tài khoản đầu tiên nếu có
            if (jsonObject != null && jsonObject.account_info != null && jsonObject.account_info.Count > 0)
            {
                // Only the first account entry is read, and that entry may itself be null.
                if (jsonObject.account_info[0] != null && jsonObject.account_info[0].full_name != null)
                {
                    accountName = jsonObject.account_info[0].full_name.ToString();
                }
            }

            // Tạo tên hiển thị - bỏ qua các giá trị rỗng
            if (!string.IsNullOrEmpty(accountName) && !string.IsNullOrEmpty(profileName))
            {
                // For example, full_name "Ann Lee" and profile name "Work" give "Ann Lee (Work)".
                profileDisplayName = accountName + " (" + profileName + ")";
            }
            else if (!string.IsNullOrEmpty(accountName))
            {
                profileDisplayName = accountName;
            }
            else if (!string.IsNullOrEmpty(profileName))
            {
                profileDisplayName = profileName;
            }

            // Thêm " (Default)" vào tên hiển thị nếu là Default
            if (dirName == "Default" && !profileDisplayName.Contains("(Default)") && profileDisplayName != "Default")
            {
                // The checks keep the suffix from doubling: a profile named "Default" already
                // yields "Ann Lee (Default)", and a bare "Default" stays unchanged.
                profileDisplayName += " (Default)";
            }

            return profileDisplayName;
        }
    }
}
