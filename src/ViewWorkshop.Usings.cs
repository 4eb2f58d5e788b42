using Avalonia.Controls;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Threading;
using Avalonia.Interactivity; 
using Avalonia.Layout;       
using Avalonia.Media;        
using Microsoft.Win32;  
using Avalonia.Controls.Primitives; 

namespace MakersApp;
public partial class ViewWorkshop : UserControl
{

}
