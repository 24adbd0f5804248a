namespace ObsaVan.ViewModels
{
    /// <summary>
    /// Static residential purchase: the datacenter purchase over the dan-cu-ip-tinh plans, one plan
    /// code (RS1 or RS2) at a time.
    /// </summary>
    public class BuyProxyIPstaticViewModel : BuyProxyViewModel
    {
        public string SelectedPlanCode { get; set; } = "RS1";

        public BuyProxyIPstaticViewModel() : base("dan-cu-ip-tinh")
        {
            LoadDataByPlanCode(SelectedPlanCode);
        }

        public Task LoadDataByPlanCode(string planCode) => LoadPlansAsync("?planCode=" + planCode);
    }
}
