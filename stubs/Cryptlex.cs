// Stand-in for the Cryptlex licensing library, which no package registry here serves.
// Settings.xaml.cs imports its namespace and calls nothing of it, so the namespace alone is declared.
namespace Cryptlex
{
}
