/*
 * Checks two decor effects by placing a named DecorObject, turning it on with IncreaseParticles,
 * and measuring one value while it stands. A water cooler raises a start patience of 100 to 115,
 * and an ATM makes a sale of 100 add 108 to revenue.
 */
using UnityEngine;
using Xunit;

namespace Overtime.Tests.Plugin;

[Collection("Plugin")]
public class StoreTests
{
    [Fact]
    public void A_water_cooler_in_the_store_keeps_customers_patient_for_longer()
    {
        var cooler = new GameObject("Water Cooler Placed").AddComponent<DecorObject>();
        cooler.IncreaseParticles();
        var customer = Stage.Make<StoreBrowseBehaviour>();

        customer.Rpc_StartPatience(100f);

        // The effect is undone and the object destroyed before the assertion.
        cooler.DecreaseParticles();
        UnityEngine.Object.Destroy(cooler.gameObject);
        Assert.Equal(115f, customer.maxPatience, 3);
    }

    [Fact]
    public void An_atm_in_the_store_lifts_what_a_sale_brings_in()
    {
        var atm = new GameObject("ATM Placed").AddComponent<DecorObject>();
        atm.IncreaseParticles();
        StoreManager store = StoreManager.Instance;
        float before = store.actualRevenue;

        store.Rpc_ChangeRevenue(100f, "Transaction");

        atm.DecreaseParticles();
        UnityEngine.Object.Destroy(atm.gameObject);
        Assert.Equal(108f, store.actualRevenue - before, 3);
    }
}
