/*
 * Finds, by reflection over the assembly that holds GenericMatrixMixer, which concrete
 * IConcreteMatrixMixer types claim each eDeviceModels value through SupportedDeviceAttribute.
 * DriverOf resolves a model to at most one of those drivers. The tests pin the expected
 * model-to-driver mapping, the models with no driver, and the attributes each claimed model must
 * carry. They also check that alias names read the aliased model's attributes and add no entries
 * to the name, attribute and version lists. The display tests do the same for eDisplayModel and
 * the displays each switcher model supports.
 */
using System.ComponentModel.DataAnnotations;
using SolbeZo.Abstractions;
using SolbeZo.Devices.Displays;
using SolbeZo.Devices.MatrixMixers;
using SolbeZo.Extensions;
using SolbeZo.Shared;

namespace SolbeZo.Tests.Devices;

/// <summary>
/// Which driver runs which stored model: the drivers name models by their own names, which are
/// aliases of the app's models where they are the same hardware.
/// </summary>
public class ModelMapTests
{
    /// <summary>
    /// Abstract types are dropped, so only buildable drivers are matched. The list is computed
    /// once, as a static field, for every test in the class.
    /// </summary>
    private static readonly Type[] MatrixDrivers =
        SupportedAttributeExtensions.FindTypes<IConcreteMatrixMixer, SupportedDeviceAttribute, eDeviceModels>(typeof(GenericMatrixMixer).Assembly)
            .Where(t => !t.IsAbstract).ToArray();

    /// <summary>
    /// SingleOrDefault returns null when no driver claims the model and throws when two do, so an
    /// overlap between drivers fails every test that uses it.
    /// </summary>
    private static Type? DriverOf(eDeviceModels model) =>
        MatrixDrivers.SingleOrDefault(t => t.IsSupported<SupportedDeviceAttribute, eDeviceModels>(model));

    /// <summary>
    /// Several models map to one driver. For example, BL4x4 and BL8x8 both map to SXMX, and
    /// MX1616_TP, MX1010_TP and MX106_TP all map to MixProXX.
    /// </summary>
    [Theory]
    [InlineData(eDeviceModels.BL8X8HDBT, typeof(MixHDBT8x8))]
    [InlineData(eDeviceModels.BL4x4, typeof(SXMX))]
    [InlineData(eDeviceModels.BL8x8, typeof(SXMX))]
    [InlineData(eDeviceModels.BL8X8HDBTHD20, typeof(HDBTHD20))]
    [InlineData(eDeviceModels.BL16X164K, typeof(BL16X164K))]
    [InlineData(eDeviceModels.BL16X16, typeof(BL16X164K))]
    [InlineData(eDeviceModels.BLPROMIX1818V2, typeof(PROMIXV2))]
    [InlineData(eDeviceModels.BLPROMIX4040V2, typeof(PROMIXV2))]
    [InlineData(eDeviceModels.BL16X16HD20, typeof(BLXHD20CEC))]
    [InlineData(eDeviceModels.BL8X8HD20, typeof(BLXHD20CEC))]
    [InlineData(eDeviceModels.BLMODPROHD201616, typeof(BLMODPROHD201616))]
    [InlineData(eDeviceModels.BL4X4HDBTHD22, typeof(BL4X4HDBTHD22))]
    [InlineData(eDeviceModels.MX1616_TP, typeof(MixProXX))]
    [InlineData(eDeviceModels.MX1010_TP, typeof(MixProXX))]
    [InlineData(eDeviceModels.MX106_TP, typeof(MixProXX))]
    public void A_stored_model_is_run_by_its_driver(eDeviceModels model, Type driver) => Assert.Equal(driver, DriverOf(model));

    /// <summary>
    /// These three models must be claimed by no driver, so DriverOf must return null.
    /// </summary>
    [Theory]
    [InlineData(eDeviceModels.BLPROMIX1818)]
    [InlineData(eDeviceModels.BLPROMIX3232)]
    [InlineData(eDeviceModels.BLPROMIX7272)]
    public void The_first_PRO_MIX_models_have_no_driver(eDeviceModels model) => Assert.Null(DriverOf(model));

    [Fact]
    public void Every_model_a_matrix_driver_names_is_a_matrix_mixer_with_its_defaults()
    {
        // Collects every model that any driver's SupportedDeviceAttribute lists. The ! means a
        // type found by FindTypes without that attribute throws here.
        var named = MatrixDrivers.SelectMany(t => t.GetSupportedDeviceAttribute<SupportedDeviceAttribute, eDeviceModels>()!.DeviceModel).ToArray();
        // Without this check, an empty result would let the loop below pass without testing
        // anything.
        Assert.NotEmpty(named);
        foreach (var model in named)
        {
            var attr = model.GetAttributeOfType<DeviceTypeAttribute>();
            // The property pattern also fails on a missing attribute, because null never matches
            // it.
            Assert.True(attr is { DeviceType: eDeviceType.MatrixMixer }, $"{model} is no matrix mixer");
            // The input count, output count and port must all be above zero. Zero in any of them
            // fails with the model's name.
            Assert.True(attr.InputCount > 0 && attr.OutputCount > 0 && attr.Port > 0, $"{model} has no defaults");
        }
    }

    [Fact]
    public void An_alias_reads_the_attributes_of_the_model_it_names()
    {
        // An alias is the same enum value, so two names compare equal. The lookups below go
        // through alias names, for example SXMX0404 reporting 4 outputs and MatrixMixerBlxHD20EP
        // reporting port 8000.
        Assert.Equal(eDeviceModels.BL8X8HDBTHD20, eDeviceModels.HDBTHD20);
        Assert.Equal(4, eDeviceModels.SXMX0404.GetAttributeOfType<DeviceTypeAttribute>()!.OutputCount);
        Assert.Equal(8000, eDeviceModels.MatrixMixerBlxHD20EP.GetAttributeOfType<DeviceTypeAttribute>()!.Port);
        Assert.Equal("BL-16x16-HD20-CEC", eDeviceModels.MatrixMixerBlxHD20CEC.GetDisplayName());
        Assert.Equal(new Version(1, 2), eDeviceModels.MatrixMixerBlxHD20CEC.GetApiVersion());
        Assert.True(eDeviceModels.MatrixMixerBlxHD20CEC.IsMatrixMixer());
        Assert.True(eDeviceModels.AstGroupDevice.IsIpSwarm());
    }

    [Fact]
    public void Aliases_add_no_second_entry_to_the_model_lists()
    {
        // LazyNames must hold one entry per distinct enum value. A name stored once per alias
        // would make the count larger than the distinct count.
        var names = eDeviceModelsHelpers.LazyNames.Value;
        Assert.Equal(Enum.GetValues<eDeviceModels>().Distinct().Count(), names.Count);
        Assert.Equal("BL-8x8-HDBT", names[eDeviceModels.ZCSE_808]);
        Assert.Equal("MX-106-TP", names[eDeviceModels.MX106_TP]);
        // MX106_TP must be the largest key among the model attributes.
        Assert.Equal(eDeviceModels.MX106_TP, eDeviceModelsHelpers.LazyAttrs.Value.Keys.Max());

        // Each version still maps to its own newest model: the aliases (no version) leave 1.0 alone.
        var versions = typeof(eDeviceModels).GetEnumVersionMapping().ToDictionary(x => x.version, x => (eDeviceModels)x.value);
        Assert.Equal(eDeviceModels.BLPROMIX4040V2, versions["1.0"]);
        Assert.Equal(eDeviceModels.BL16X16HD20, versions["1.2"]);
        Assert.Equal(eDeviceModels.MX106_TP, versions["2.1"]);
    }

    [Fact]
    public void The_display_drivers_name_the_display_models()
    {
        // Each display driver must name exactly one display model; Single throws if it names none
        // or several.
        Assert.Equal(eDisplayModel.CEC, typeof(CecDisplay).GetSupportedDeviceAttribute<SupportedDisplaysAttribute, eDisplayModel>()!.DeviceModel.Single());
        Assert.Equal(eDisplayModel.LG494KVW, typeof(LG494KVW).GetSupportedDeviceAttribute<SupportedDisplaysAttribute, eDisplayModel>()!.DeviceModel.Single());
        // Display is an alias with the same value as CEC.
        Assert.Equal(eDisplayModel.CEC, eDisplayModel.Display);
        Assert.Equal("CEC", eDisplayModel.CecDisplay.GetDisplayName());

        // The CEC switchers carry CEC displays; the AST nodes the LG one.
        Assert.Equal([eDisplayModel.CEC], eDeviceModels.MatrixMixerBlxHD20CEC.SupportedDisplays());
        Assert.Equal([eDisplayModel.CEC], eDeviceModels.BL8X8HD20.SupportedDisplays());
        Assert.Equal([eDisplayModel.LG494KVW], eDeviceModels.AST.SupportedDisplays());
        Assert.False(eDeviceModels.BL16X164K.SupportsDisplays());
    }
}
