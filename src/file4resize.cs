/*
 * Carries one job's source path, its index in the file list and the output extension into DoJob.
 */
using System;

namespace ImageTools
{
    class file4resize
    {
        public String filename;
        public int counter;
        public String extension;
        public file4resize(String filename1, int counter1, String extension1)
        {
            filename = filename1;
            counter = counter1;
            extension = extension1;
        }
    }
}
