// Namespaces that files import but take nothing from.
namespace Alrinor.Disto.Api.SensorMath.ExtMath { }
namespace Alrinor.Disto.Api.Helper { }
namespace Alrinor.Disto.Api.Exceptions { }
namespace Alrinor.Disto.Api.HardwareInterface.Channels { }
namespace Alrinor.Disto.Api.CommandInterface.Security { }
