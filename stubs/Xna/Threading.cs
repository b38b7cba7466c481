// Stand-in for Thread.SetProcessorAffinity of the Xbox 360 .NET Compact Framework, which puts a thread
// on given hardware threads. This machine schedules threads itself: it does nothing.
namespace System.Threading
{
    public static class XboxThreadExtensions
    {
        public static void SetProcessorAffinity(this Thread thread, params int[] hardwareThreads)
        {
        }
    }
}
