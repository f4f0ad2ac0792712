/*
 * Forwards pause, resume, job submission, clearing, parser setup and paper-sensor control to one
 * PrintQueue that it creates itself. Pause and resume calls are also written to the console.
 * Callers work with this class and never reach the queue directly.
 */
using System;
using System.Windows.Forms;
using System.Windows;

namespace Liberty
{
    public class PrintProcessor
    {
        internal PrintQueue printQueue;

        public PrintProcessor()
        {
            printQueue = new PrintQueue();
        }

        public void pause()
        {
            // The blank line sets each message apart in console output.
            Console.WriteLine();
            Console.WriteLine("Pause called");
            printQueue.pause();
        }

        public void resume()
        {
            Console.WriteLine();
            Console.WriteLine("Resume called");
            printQueue.resume();
        }
        public void print(PrintJob job)
        { 

            // No checks happen here; the job goes straight to the queue created in the
            // constructor.
            printQueue.EnqueueJob(job);
        }

        public void ClearAllJob()
        {
            printQueue.ClearAllJob();
        }

        public void SetParser(Parser p)
        {
            printQueue.SetParser(p);
        }

        internal void SetPaperSensorOff()
        {
            printQueue.SetPaperSensorOff();
        }

        internal void SetPaperSensorOn()
        {
            printQueue.SetPaperSensorOn();
        }

        internal bool GetPaperSensorState()
        {
            return printQueue.GetPaperSensorState();
        }
    }

}
