using System.Windows.Forms;

namespace Elledex.Module.Win.Controllers
{

}
