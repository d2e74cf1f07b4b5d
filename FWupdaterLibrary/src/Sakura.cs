/*
 * Turns a script of commands into a tree of objects. parse first calls pre_process, which joins
 * all lines into one string and drops comments, tabs and unquoted spaces. parse then scans that
 * string one character at a time. It takes a name from the text before "(" and arguments from
 * between "(" and ")". A command ends at ";", or takes a "{...}" body, which parse reads again by
 * calling itself. Each command holds its name, an option whose arguments get_option splits at
 * commas outside quotes, and, for block commands, a nested command_list.
 */
namespace FWupdaterLibrary
{
    using System;   
    public class Sakura 
    { 
        public Sakura()
        {

        }
        public command_list cmd_list = new command_list();
        //全体のパースをし、command_listを返す
        public command_list parse(string text)
        {
            int i;

            //命令に対して
            string cmd = "";
            //引数
            string args = "";
            //命令内処理
            string action = "";
            //ブロックネスト
            int nest = 0;
            //一文字
            string single = "";
            //文字列
            string sentence = "";
            //リターン
            command_list ret = new command_list();

            string tp = this.pre_process(text);

            // Only the top level is acted on: while nest is above zero, every character, including
            // ( ) ; and inner braces, is copied into sentence so the whole body reaches the
            // recursive call. Example: "a(1,2);b{c;}" gives a with arguments 1 and 2 and no body,
            // then b with no arguments and a body holding c.
            for (i = 0; i < tp.Length; i++)
            {
                single = tp.Substring(i, 1);
                
                if (single == "(" && nest == 0)
                {
                    // The text gathered since the last command becomes the name, and sentence is
                    // cleared so the following characters collect the argument text.
                    cmd = sentence;
                    sentence ="";
                }
                else if (single == ")" && nest == 0)
                {
                    args = sentence;
                    sentence = "";
                }
                else if (single == "{") // ネスト増加検知
                {
                    //最上位で
                    if (nest == 0)
                    {
                        // For "name{" without parentheses the name is still in sentence; after
                        // "name(...)" it was already taken at "(" and sentence is empty here.
                        if (cmd == "")
                        {
                            cmd = sentence;
                            sentence = "";
                        }
                        action = "";
                        nest++;
                    }
                    else
                    {
                        sentence += single;
                        nest++;
                    }
                }
                else if (single == "}")
                {
                    // A depth of 1 means this brace closes the top-level block, so the body text
                    // is complete; parsing it with this same method allows blocks nested to any
                    // depth.
                    if (nest == 1)
                    {
                        action = sentence;
                        sentence = "";

                        command ct = new command(cmd, get_option(args));

                        cmd = "";
                        args = "";
                        ct.add_command_list(this.parse(action));
                        
                        ret.add_command(ct);

                        action = "";
                        nest = 0;
                    }
                    else //ネスト削減
                    {
                        // An inner closing brace stays part of the body text and lowers the depth
                        // so the matching top-level brace can be found.
                        sentence += single;
                        nest--;
                    }

                }
                //セミコロンの判別
                else if (single == ";" && nest == 0)
                {
                    // As with "{", a name not ended by "(" is the text read so far, so "name;"
                    // works like "name();".
                    if (cmd == "")
                    {
                        cmd = sentence;
                    }
                    sentence = "";
                    // A command ended by ";" gets no add_command_list call, so its cmd_list stays
                    // null.
                    command ct = new command(cmd, get_option(args));

                    cmd = "";
                    args = "";

                    ret.add_command(ct);
                }
                else
                {
                    sentence += single;
                }

            }

            // Text after the last top-level ";" or "}" is not turned into a command.
            return ret;
        }
        private string pre_process(string st)
        {
            string[] buf;
            string split_char;
            string singleline;
            string addline;

            string cr = ((char)13).ToString();
            string nr = ((char)10).ToString();
            string qutation = ((char)34).ToString();
            string tab = ((char)9).ToString();


            //前処理
            split_char = cr + nr;

            // CRLF is replaced first so each pair becomes one CR rather than two; lone LFs follow,
            // and afterwards CR is the only line break.
            if (st.IndexOf(split_char) != -1)
            {
                st = st.Replace(split_char, cr);
            }

            if (st.IndexOf(nr) != -1)
            {
                st = st.Replace(nr, cr);
            }


            int last_split_pos = 0;
            int this_split_pos = 0;
            //CRで分割
            int counter = 0;
            int bufsize = 0;

            // This first pass counts CRs so buf gets one slot per break plus one for text after
            // the last break.
            while (st.IndexOf(cr, last_split_pos) != -1)
            {
                last_split_pos = st.IndexOf(cr, last_split_pos) + 1;
                counter++;
            }

            buf = new string[counter + 1];

            last_split_pos = 0;
            this_split_pos = 0;
            counter = 0;

            // With no CR at all, the whole text is the single line.
            if (st.IndexOf(cr, last_split_pos) == -1)
            {
                buf[counter] = st;
            }

            while (st.IndexOf(cr, last_split_pos) != -1)
            {
                this_split_pos = st.IndexOf(cr, last_split_pos);
                buf[counter] = st.Substring(last_split_pos, this_split_pos - last_split_pos);
                last_split_pos = st.IndexOf(cr, last_split_pos) + 1;
                counter++;
            }

            //分割したものを一つずつ処理////
            //最後のCR以降が１文字以上ある場合
            if (st.Length - this_split_pos > 1)
            {
                buf[counter] = st.Substring(last_split_pos);
            }

            //コメントと空白にキリをつける
            bool quate_state = false;
            singleline = "";
            bufsize = 0;

            // quate_state lives outside the loop, so a quote left open on one line keeps spaces
            // and "#" literal on following lines. Compacted lines are written back to the front of
            // buf; bufsize never exceeds i, so no slot is overwritten before it is read.
            for (int i = 0; i <= counter; i++)
            {
                singleline = buf[i];
                if (singleline != "" && singleline != null)
                {
                    addline = "";
                    //１文字ずつ見ていく処理
                    for (int j = 0; j <= singleline.Length - 1; j++)
                    {
                        // Quote characters are kept in the output; get_option removes them later.
                        if (singleline.Substring(j, 1) == qutation) //ダブルクォテーションの場合
                        {
                            if(!quate_state)
                            {
                                quate_state = true;
                            }
                            else
                            {
                                quate_state = false;
                            }
                            addline += singleline.Substring(j, 1);
                        }
                        else if (singleline.Substring(j, 1) == "#" && !quate_state) //コメントの場合
                        {
                            // "#" starts a comment only outside quotes; inside quotes it is kept
                            // as text by the last branch.
                            break;//以降の文字はaddlineにいれず、処理を抜ける
                        }
                        else if (singleline.Substring(j, 1) == tab) //TABの場合
                        {
                            // Tabs are dropped even inside quotes, because this test does not look
                            // at quate_state.
                            continue;//何もせず、次の文字の処理へ
                        }
                        else if (singleline.Substring(j, 1) == " ") //空白の場合
                        {
                            if (quate_state) //ダブルクォテーションの中なら
                            {
                                addline += singleline.Substring(j, 1);
                            }
                            else//そうでなければ何もせず、次の文字の処理へ
                            {
                                continue;
                            }
                        }

                        else //それ以外はすべて追加
                        {
                            addline += singleline.Substring(j, 1);
                        }
                    }
                    // Lines that end up empty, such as comment-only lines, take no slot.
                    if (addline != "")
                    {
                        buf[bufsize] = addline;
                        bufsize++;
                    }
                }
            }

            //buf重結合
            string ret;

            ret = "";

            // Lines are joined with nothing between them, so "a(1)" followed by a line ";" becomes
            // "a(1);" and a statement may span lines.
            for (int i = 0; i <= bufsize - 1; i++)
            {
                ret += buf[i];
            }

            return ret;

        }
        /// <summary>
        /// 引数を解析
        /// </summary>
        private option get_option(string st)
        {
            int i;

            bool sts = false;
            string qutation = ((char)34).ToString();

            string single = "";
            string argument = "";
            option ret = new option();

            // Empty argument text, as for "name();" or "name{", gives an option with no arguments.
            // Otherwise the last argument is always added after the loop, so "a," gives "a" and an
            // empty string.
            if(st != "")
            {
                for (i = 0; i < st.Length; i++)
                {
                    single = st.Substring(i, 1);
                    // A comma inside quotes is kept, so "a,b" in quotes stays the single argument
                    // a,b. The quote characters themselves are left out of the argument.
                    if (single == ",")
                    {
                        if (!sts)
                        {
                            ret.add_argument(argument);
                            argument = "";
                        }
                        else
                        {
                            argument += single;
                        }

                    }
                    else if (single == qutation)
                    {
                        // Each quote only flips sts and is never copied into the argument.
                        if (sts)
                        {
                            sts = false;
                        }
                        else
                        {
                            sts = true;
                        }
                    }
                    else
                    {
                        argument += single;
                    }

                }

                ret.add_argument(argument);

            }
            return ret;
        }
    }
    /// <summary>
    /// 命令リスト
    /// </summary>
    public class command_list
    {
        /// <summary>
        /// Holds command objects in the order parse found them.
        /// </summary>
        public System.Collections.ArrayList c_list = new System.Collections.ArrayList();

        public void add_command(command cmd)
        {
            this.c_list.Add(cmd);
        }
    }
    /// <summary>
    /// 命令
    /// </summary>
    public class command
    {
        public string name;               //命令名
        public option arguments;          //引数オブジェクト
        /// <summary>
        /// Set only for commands written with a "{...}" body; stays null for commands ended by ";".
        /// </summary>
        public command_list cmd_list;          //命令内部処理へのポインタ

        public command(string n,option o)
        {
            name = n;
            arguments = o;
        }
        public void add_command_list(command_list cl)
        {
            cmd_list = cl;
        }
    }
    /// <summary>
    /// 引数オブジェクト
    /// </summary>
    public class option
    {
        /// <summary>
        /// Argument strings in written order, with quotes removed and quoted commas kept.
        /// </summary>
        public System.Collections.ArrayList arg_list = new System.Collections.ArrayList();

        public void add_argument(string st)
        {
            arg_list.Add(st);
        }

    }
    
    
}
