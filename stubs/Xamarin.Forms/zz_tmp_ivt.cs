[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("xt")]
