namespace MusikdateienSyncer;
public partial class App: System.Windows.Application {}
