/*
 * Connects ManModReader to the platform: manufacturer and model come from WMIManager, and the JSON
 * definition comes from the "ModelDefinition.json" node of the MO storage. A null read there makes
 * readModelDefinition fail with -1.
 */
using ManModReaderJson;
using StructStorageInterface;

namespace MomClientS
{
    class ManModReaderFromMo : ManModReader
    {
        protected override string readManFromWMI()
        {
            return WMIManager.getManufacturer();
        }

        protected override string readModFromWMI()
        {
            return WMIManager.getModelName();
        }

        protected override string readJsonString()
        {
            return MoStg.ReadMoValue("ModelDefinition.json");
        }
    }
}
