/*
 * Lists both directories given as arguments, diffs the server list against the client list, and
 * prints name, md5 and version for each remaining row.
 */
using System;
using System.Data;
using Dorvitec.CommonUtil;

namespace Example
{
    class Program
    {
        // Example.exe SERVERDIR CLIENTDIR：列出客户端缺少或不同的服务器文件
        static void Main(string[] args)
        {
            DataTable dtServer = FileUtil.GetAllFileList(args[0], false);
            DataTable dtClient = FileUtil.GetAllFileList(args[1], false);
            foreach (DataRow dr in FileUtil.GetDiffFileList(dtServer, dtClient).Rows)
            {
                // A deleted row's fields can't be read, so it is skipped.
                if (dr.RowState != DataRowState.Deleted)
                {
                    Console.WriteLine("{0} {1} {2}", dr["name"], dr["md5"], dr["version"]);
                }
            }
        }
    }
}
