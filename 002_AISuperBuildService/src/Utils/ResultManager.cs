/*
 * Post-processes an evaluation spreadsheet in place and reads its summary figures back.
 * ModifyExcel loads the first sheet of an xlsx workbook and checks that column 3 is headed
 * accuracy_by_answer and column 5 faithfulness_by_answer. It turns each -1 in those columns into
 * 0, averages them over the data rows, and writes each average into the last row, which serves as
 * the summary row. While averaging accuracy it also copies each row's score onto the matching
 * question in the caller's qaList, so that list changes as a side effect. The file is then
 * overwritten, and the summary row's columns 1, 2, 3 and 5 are returned through GetCellDouble.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using AISuperBuildService.Models;
using AISuperBuildService.Controller;
using static AISuperBuildService.AISuperBuildService;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace AISuperBuildService.Utils
{
    public class ResultManager
    {
        public static EvaluateResult ModifyExcel(string filePath, List<EvaluateController.EvaluateQA> qaList)
        {
            // All four metrics start as NaN, so an early return for a missing file or a wrong
            // header hands back NaN values and leaves the file unwritten.
            EvaluateResult evaluateResult = new()
            {
                recall_by_content = double.NaN,
                recall_by_token = double.NaN,
                accuracy_by_answer = double.NaN,
                faithfulness_by_answer = double.NaN
            };
            // 检查文件是否存在
            if (!File.Exists(filePath))
            {
                Console.WriteLine($"error：files not exist: {filePath}");
                return evaluateResult;
            }

            // 打开Excel文件
            IWorkbook workbook;
            // The whole workbook is read into memory and this stream is closed before the same
            // path is reopened for writing at the end.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite))
            {
                workbook = new XSSFWorkbook(fs);
            }

            // 获取第一个工作表
            ISheet sheet = workbook.GetSheetAt(0);

            //先检查第一行表头的列名 
            IRow headerRow = sheet.GetRow(0);
            // Headers are matched exactly against the cell's string value, with column indexes
            // counted from 0, so index 3 is the fourth column.
            if (headerRow == null || headerRow.GetCell(3) == null || headerRow.GetCell(3).StringCellValue != "accuracy_by_answer")
            {
                Console.WriteLine($"error: the header is not 'accuracy_by_answer'");
                return evaluateResult;
            }
            if (headerRow == null || headerRow.GetCell(5) == null || headerRow.GetCell(5).StringCellValue != "faithfulness_by_answer")
            {
                Console.WriteLine($"error: the header is not 'faithfulness_by_answer'");
                return evaluateResult;
            }

            // 获取总行数
            int lastRowNum = sheet.LastRowNum;

            // 步骤2: 将第4列中所有-1改为0（跳过表头）
            for (int rowIndex = 1; rowIndex <= lastRowNum; rowIndex++)
            {
                IRow row = sheet.GetRow(rowIndex);
                if (row == null) continue;

                ICell cell = row.GetCell(3); // 第4列索引为3
                if (cell == null) continue;

                double cellValue;
                if (cell.CellType == CellType.Numeric)
                {
                    cellValue = cell.NumericCellValue;
                }
                else if (cell.CellType == CellType.String)
                {
                    if (!double.TryParse(cell.StringCellValue, out cellValue))
                        continue;
                }
                else
                {
                    continue;
                }

                // A cell whose value is -1, whether numeric or numeric text, becomes numeric 0 in
                // memory before averaging, so -1 counts as 0 in the average: values 1, -1 and 0.5
                // average to 0.5, not 0.1667.
                if (cellValue == -1)
                {
                    cell.SetCellValue(0);
                    Console.WriteLine($"row {rowIndex + 1} 'accuracy_by_answer' from -1 to 0");
                }

            }
            // 步骤2: 将第6列中所有-1改为0（跳过表头）
            for (int rowIndex = 1; rowIndex <= lastRowNum; rowIndex++)
            {
                IRow row = sheet.GetRow(rowIndex);
                if (row == null) continue;

                ICell cell = row.GetCell(5); // 第6列索引为5
                if (cell == null) continue;

                double cellValue;
                if (cell.CellType == CellType.Numeric)
                {
                    cellValue = cell.NumericCellValue;
                }
                else if (cell.CellType == CellType.String)
                {
                    if (!double.TryParse(cell.StringCellValue, out cellValue))
                        continue;
                }
                else
                {
                    continue;
                }

                if (cellValue == -1)
                {
                    cell.SetCellValue(0);
                    Console.WriteLine($"row {rowIndex + 1} 'faithfulness_by_answer' from -1 to 0");
                }

            }


            // 步骤3: 计算第4列的平均值（跳过表头）
            double accuracy_by_answer_sum = 0;
            int accuracy_by_answer_count = 0;
            // LastRowNum is the 0-based index of the last row, used as the summary row; e.g. with
            // a header, four data rows and a summary row it is 5, and rows 1 to 4 are averaged.
            for (int rowIndex = 1; rowIndex < lastRowNum; rowIndex++) // 注意：不包括最后一行
            {
                IRow row = sheet.GetRow(rowIndex);
                if (row == null) continue;

                ICell cell_key = row.GetCell(3); // 第4列索引为3
                if (cell_key == null) continue;
                // Rows with no question cell in column 0 are skipped, so they count in neither the
                // accuracy average nor the qaList scores, though the faithfulness average below
                // does not check this column.
                ICell cell_qa = row.GetCell(0);  // 第1列索引为0  问题   
                if (cell_qa == null) continue;

                double cellValue;
                if (cell_key.CellType == CellType.Numeric)
                {
                    cellValue = cell_key.NumericCellValue;
                }
                else if (cell_key.CellType == CellType.String)
                {
                    if (!double.TryParse(cell_key.StringCellValue, out cellValue))
                        continue;
                }
                else
                {
                    continue;
                }

                //这段代码开始获取qa.score
                foreach (EvaluateController.EvaluateQA qa in qaList)
                {
                    // Matching is an exact comparison against the cell's text, and only the first
                    // qa with that question is updated; questions absent from the sheet keep their
                    // previous qa_score.
                    if (qa.question.Equals(cell_qa.ToString()))
                    {
                        // The score is scaled to a percentage and truncated toward zero, so 0.857
                        // becomes 85.
                        qa.qa_score = (int)(cellValue * 100);
                        break;
                    }

                }

                accuracy_by_answer_sum += cellValue;
                accuracy_by_answer_count++;

            }
            // 计算平均值
            double accuracy_by_answer_average = accuracy_by_answer_count > 0 ? accuracy_by_answer_sum / accuracy_by_answer_count : 0.0;

            // 将平均值放入最后一行的第4列
            IRow lastRow = sheet.GetRow(lastRowNum);
            // The summary row and cell are created when absent so the average can always be
            // written. With only a header row, LastRowNum is 0, no row is averaged, and the 0.0
            // average is written into the header row itself.
            if (lastRow == null)
            {
                lastRow = sheet.CreateRow(lastRowNum);
            }

            ICell avgCell = lastRow.GetCell(3);
            if (avgCell == null)
            {
                avgCell = lastRow.CreateCell(3);
            }

            avgCell.SetCellValue(accuracy_by_answer_average);
            Console.WriteLine($"set row {lastRowNum + 1}  'accuracy_by_answer' to avg. : {accuracy_by_answer_average}");


            // 步骤3: 计算第6列的平均值（跳过表头）
            double faithfulness_by_answer_sum = 0;
            int faithfulness_by_answer_count = 0;
            for (int rowIndex = 1; rowIndex < lastRowNum; rowIndex++) // 注意：不包括最后一行
            {
                IRow row = sheet.GetRow(rowIndex);
                if (row == null) continue;

                ICell cell = row.GetCell(5); // 第6列索引为5
                if (cell == null) continue;


                double cellValue;
                if (cell.CellType == CellType.Numeric)
                {
                    cellValue = cell.NumericCellValue;
                }
                else if (cell.CellType == CellType.String)
                {
                    if (!double.TryParse(cell.StringCellValue, out cellValue))
                        continue;
                }
                else
                {
                    continue;
                }

                faithfulness_by_answer_sum += cellValue;
                faithfulness_by_answer_count++;

            }
            // 计算平均值
            double faithfulness_by_answer_average = faithfulness_by_answer_count > 0 ? faithfulness_by_answer_sum / faithfulness_by_answer_count : 0.0;

            // 将平均值放入最后一行的第6列
            IRow lastRow1 = sheet.GetRow(lastRowNum);
            if (lastRow1 == null)
            {
                lastRow1 = sheet.CreateRow(lastRowNum);
            }

            ICell avgCell1 = lastRow1.GetCell(5);
            if (avgCell1 == null)
            {
                avgCell1 = lastRow1.CreateCell(5);
            }

            avgCell1.SetCellValue(faithfulness_by_answer_average);
            Console.WriteLine($"set row {lastRowNum + 1}  'faithfulness_by_answer' to avg. : {faithfulness_by_answer_average}");



            // 保存修改后的文件
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                // FileMode.Create truncates the original file, so the saved workbook holds every
                // change made above, including the -1 replacements.
                workbook.Write(fs);

            }
            //返回结果
            IRow lastrow = sheet.GetRow(lastRowNum);
            // Columns 1 and 2 are not computed here; whatever the summary row already holds there
            // is returned, and only columns 3 and 5 reflect the averages just written.
            if (lastrow != null)
            {
                evaluateResult.recall_by_content = GetCellDouble(lastrow.GetCell(1));
                evaluateResult.recall_by_token = GetCellDouble(lastrow.GetCell(2));
                evaluateResult.accuracy_by_answer = GetCellDouble(lastrow.GetCell(3));
                evaluateResult.faithfulness_by_answer = GetCellDouble(lastrow.GetCell(5));
            }

            Console.WriteLine("done！");
            return evaluateResult;

        }

        //读取cell数据并检验类型，返回指定的double类型       
        private static double GetCellDouble(ICell cell)
        {
            if (cell == null)
            {
                return double.NaN;
            }
            // Any other cell type, such as formula, boolean or blank, and any text that does not
            // parse as a number yield NaN, the same as the initial values in ModifyExcel.
            if (cell.CellType == CellType.Numeric)
            {
                return cell.NumericCellValue;
            }
            else if (cell.CellType == CellType.String)
            {
                double result;
                if (double.TryParse(cell.StringCellValue, out result))
                {
                    return result;
                }
            }
            return double.NaN;

        }

    }
}
