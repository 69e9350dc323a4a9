#region Usings

using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using GalneTix.Functions;
using GalneTix.Utils;

#endregion

namespace GalneTix.AIComps
{
    public class AIoutpaintV1Component : GH_Component
    {
        public bool myMenu_info, myMenu_A, myMenu_B, myMenu_C, myMenu_D;

        List<string> keysTypeGen = new List<string> { "T2I", "I2I" };        
        List<string> keysCN1mode = new List<string> { "inpaint_global_harmonious", "inpaint_only", "inpaint_onIy + Lama" };
        List<string> keysSampler = new List<string> { "DPM++2M", "DPM++SDE", "DPM++2M SDE", "DPM++2M SDE Heun", "DPM++2S a", "DPM++3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "PLMS", "UniPC", "LCM" };
        List<string> keysResize = new List<string> { "Balanced", "My prompt is more important", "ControlNet is more important" };


        public AIoutpaintV1Component()
          : base("AIoutpaintV1_loc", "LA_AIoutpaintV1_loc",
              "This component takes advantage of the Automatic1111 project for running Stable Diffusion locally on your machine as an AI local enginefor " +
              " \"outpainting\" your images. It requires a previous installation of the Stable Diffusion and ControlNET projects. Right click on this component for more info. " +
              "This component executes the Image to Image mode with/without ControlNet.\nby Jordan Smith",
                  "Zallenia", "3.AI")
        {
            Params.ParameterSourcesChanged += TypeGenParamSourcesChanged;
            Params.ParameterSourcesChanged += ModeCN1ParamSourcesChanged;
            Params.ParameterSourcesChanged += SamplerParamSourcesChanged;
            Params.ParameterSourcesChanged += ResizeParamSourcesChanged;
        }


        private void TypeGenParamSourcesChanged(object sender, GH_ParamServerEventArgs eTypeG)
        {
            if (eTypeG.ParameterSide != GH_ParameterSide.Input || eTypeG.ParameterIndex != 0)
                return;

            foreach (IGH_Param source in eTypeG.Parameter.Sources)
            {
                if (!(source is GH_ValueList))
                    continue;

                GH_ValueList valueList = source as GH_ValueList;
                string name = valueList.SelectedItems[0].Name;
                valueList.ListItems.Clear();
                int selectItem = 0;
                string keyCode = String.Empty;
                for (int itemNumber = 0; itemNumber < keysTypeGen.Count; itemNumber++)
                {
                    keyCode = Convert.ToString(itemNumber);
                    valueList.ListItems.Add(new GH_ValueListItem(keysTypeGen[itemNumber], keyCode));
                    if (name == keysTypeGen[itemNumber])
                    {
                        selectItem = itemNumber;
                    }
                }
                valueList.SelectItem(selectItem);
                valueList.ListMode = GH_ValueListMode.DropDown;
                valueList.NickName = "TypeGen";
                valueList.ExpireSolution(false);
            }
        }

        private void ModeCN1ParamSourcesChanged(object sender, GH_ParamServerEventArgs eCN1mode)
        {
            if (eCN1mode.ParameterSide != GH_ParameterSide.Input || eCN1mode.ParameterIndex != 1)
                return;

            foreach (IGH_Param source in eCN1mode.Parameter.Sources)
            {
                if (!(source is GH_ValueList))
                    continue;

                GH_ValueList valueList = source as GH_ValueList;
                string name = valueList.SelectedItems[0].Name;
                valueList.ListItems.Clear();
                int selectItem = 0;
                string keyCode = String.Empty;
                for (int itemNumber = 0; itemNumber < keysCN1mode.Count; itemNumber++)
                {
                    keyCode = Convert.ToString(itemNumber + 5);
                    valueList.ListItems.Add(new GH_ValueListItem(keysCN1mode[itemNumber], keyCode));
                    if (name == keysCN1mode[itemNumber])
                    {
                        selectItem = itemNumber;
                    }
                }
                valueList.SelectItem(selectItem);
                valueList.ListMode = GH_ValueListMode.DropDown;
                valueList.NickName = "CN_v1.1 | Mode";
                valueList.ExpireSolution(false);
            }
        }

        private void SamplerParamSourcesChanged(object sender, GH_ParamServerEventArgs eSamp)
        {
            if (eSamp.ParameterSide != GH_ParameterSide.Input || eSamp.ParameterIndex != 17)
                return;

            foreach (IGH_Param source in eSamp.Parameter.Sources)
            {
                if (!(source is GH_ValueList))
                    continue;

                GH_ValueList valueList = source as GH_ValueList;
                string name = valueList.SelectedItems[0].Name;
                valueList.ListItems.Clear();
                int selectItem = 0;
                string keyCode = String.Empty;
                for (int itemNumber = 0; itemNumber < keysSampler.Count; itemNumber++)
                {
                    keyCode = Convert.ToString(itemNumber);
                    valueList.ListItems.Add(new GH_ValueListItem(keysSampler[itemNumber], keyCode));
                    if (name == keysSampler[itemNumber])
                    {
                        selectItem = itemNumber;
                    }
                }
                valueList.SelectItem(selectItem);
                valueList.ListMode = GH_ValueListMode.DropDown;
                valueList.NickName = "Samplers";
                valueList.ExpireSolution(false);
            }
        }

        private void ResizeParamSourcesChanged(object sender, GH_ParamServerEventArgs eRes)
        {
            if (eRes.ParameterSide != GH_ParameterSide.Input || eRes.ParameterIndex != 15)
                return;

            foreach (IGH_Param source in eRes.Parameter.Sources)
            {
                if (!(source is GH_ValueList))
                    continue;

                GH_ValueList valueList = source as GH_ValueList;
                string name = valueList.SelectedItems[0].Name;
                valueList.ListItems.Clear();
                int selectItem = 0;
                string keyCode = String.Empty;
                for (int itemNumber = 0; itemNumber < keysResize.Count; itemNumber++)
                {
                    keyCode = Convert.ToString(itemNumber);
                    valueList.ListItems.Add(new GH_ValueListItem(keysResize[itemNumber], keyCode));
                    if (name == keysResize[itemNumber])
                    {
                        selectItem = itemNumber;
                    }
                }
                valueList.SelectItem(selectItem);
                valueList.ListMode = GH_ValueListMode.DropDown;
                valueList.NickName = "CtrlMode";
                valueList.ExpireSolution(false);
            }
        }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("TypeGen", "TypeGen", "Select \"Text-to Image (T2I)\" process or \"Image-to Image (I2I)\" process.", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Mode Pretrained", "Mode", "Select the inference mode (inpaint_global_harmonious=5; inpaint_only=6; inpaint_only+Lama=7) to run outpainting process", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Timeout custom", "Timeout", "If you want increase the WebRequest timeout (default= 10 =>10mins) add an int custom value as mins", GH_ParamAccess.item, 10);
            pManager.AddTextParameter("Directory Path", "DirPath", "Assign the path of the folder wherein save all the images generated", GH_ParamAccess.item);
            pManager.AddTextParameter("BaseImage Path", "BaseIMG", "Source image path for all the ControlNET text2img processes", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Prompt", "Prompt", "Input Text prompt", GH_ParamAccess.item);
            pManager.AddTextParameter("Negative Prompt", "nPrompt", "Text prompt as negative input (whatever to avoid as output result) it is optional", GH_ParamAccess.item, "");
            pManager.AddIntegerParameter("Steps", "Steps", "Number of steps for removing noise in the 'diffusion' process", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Cfg scale", "Cfg", "Cfg scale parameter that controls how much the image generation process follows the text prompt", GH_ParamAccess.item, 8);            
            pManager.AddNumberParameter("Weight", "Weight", "Parameter that controls how much the image generation process follows the given prompt (ignored with 'T2I Basic' Mode)", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Guidance Start", "Gstart", "Parameter that controls how much the image generation process follows the source image", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Guidance End", "Gend", "Parameter that controls how much the image generation process follows at the end of the prompt", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Denoise", "Denoise", "﻿Determines how little respect the algorithm should have for image's content. At 0, nothing will change, and at 1 you'll get an unrelated image. With values below 1.0, processing will take less steps than the Sampling Steps slider specifies.", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Width", "W", "Final image width", GH_ParamAccess.item, 512);
            pManager.AddIntegerParameter("Height", "H", "Final image height", GH_ParamAccess.item, 512);
            pManager.AddIntegerParameter("Control Mode", "CtrlMode", "CN control mode (Balanced=0; Prompt is more important=1; CN is more important=2)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Number imgs", "N", "Number of images to generate", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Sampler model", "Sampler", "Type of inference sampler model", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Seed", "Seed", "Seed value to discretize the process settings", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Start", "Start", "Run this component", GH_ParamAccess.item);

            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
            pManager[2].MutableNickName = false;
            pManager[3].MutableNickName = false;
            pManager[4].MutableNickName = false;
            pManager[5].MutableNickName = false;
            pManager[6].MutableNickName = false;
            pManager[7].MutableNickName = false;
            pManager[8].MutableNickName = false;
            pManager[9].MutableNickName = false;
            pManager[10].MutableNickName = false;
            pManager[11].MutableNickName = false;
            pManager[12].MutableNickName = false;
            pManager[13].MutableNickName = false;
            pManager[14].MutableNickName = false;
            pManager[15].MutableNickName = false;
            pManager[16].MutableNickName = false;
            pManager[17].MutableNickName = false;
            pManager[18].MutableNickName = false;
            pManager[19].MutableNickName = false;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Output", "Output", "Output list of the generated images", GH_ParamAccess.list);
            pManager.AddTextParameter("Info settings", "Info", "Info parameters embedded to the image generated", GH_ParamAccess.item);

            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
        }


        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            this.MutableNickName = false;
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Properties.Resources.resprj_logo1_24);
            Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, Properties.Resources.comps_logo1_24);
            Menu_AppendItem(menu, "Requirements", Menu_C_DoClick, Properties.Resources.requirem_logo1_24);
            Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Properties.Resources.AboutComp_icon1_24);
        }

        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            if (myMenu_info = !myMenu_info)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/toolkit/");
            }
        }

        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            if (myMenu_A = !myMenu_A)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/atoolkit-research-project/");
            }
        }

        private void Menu_B_DoClick(object sender, EventArgs e)
        {
            if (myMenu_B = !myMenu_B)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/ai-as-rendering-eng-sd-controlnet-locally");
            }
        }

        private void Menu_C_DoClick(object sender, EventArgs e)
        {
            if (myMenu_C = !myMenu_C)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/ai-as-rendering-eng-sd-controlnet-locally#part1");
            }
        }

        private void Menu_D_DoClick(object sender, EventArgs e)
        {
            if (myMenu_D = !myMenu_D)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/ai-outpainting-locally-via-grasshopper/");
            }
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int p0_TypeGen = 0;
            if (Params.Input[0].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Default TypeGen set up on 'T2I' process");
                DA.GetData(0, ref p0_TypeGen);
            }
            else
            {
                DA.GetData(0, ref p0_TypeGen);
                if (!ListenMsgBox.CNmsgBox)
                {
                    if (p0_TypeGen != 0)
                    {
                        MessageBox.Show("The TypeGen has been set up on 'I2I' process.", "ControlNET outpaint info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Denoise is the most important param in the I2I process.\nAfter generated your outpainted image, leave everything the same\nand change only Denoise value to fix the image subject.");
                        ListenMsgBox.CNmsgBox = true;
                    }
                }
                else
                {
                    if (p0_TypeGen != 1)
                    {
                        ListenMsgBox.CNmsgBox = false;
                    }
                }
            }

            int p2_Mode = 6;
            if (Params.Input[1].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Default Mode set up on 'Inpaint only'");
                DA.GetData(1, ref p2_Mode);
                p2_Mode = 6;
            }
            else
            {
                DA.GetData(1, ref p2_Mode);
            }

            int p3_TimeOutWR = 0;
            if (!DA.GetData(2, ref p3_TimeOutWR)) return;
            int p3_TimeOutWR_ms = 0;
            if (Params.Input[2].SourceCount == 0)
            {
                p3_TimeOutWR_ms = 600000;
            }
            else
            {
                p3_TimeOutWR_ms = p3_TimeOutWR * 60 * 1000;
            }
                            
            string p1_directoryPath = "";
            if (!DA.GetData(3, ref p1_directoryPath)) return;
                
            string p4_baseimg = "";
            if (!DA.GetData(4, ref p4_baseimg)) return;
                
            string p6_pos = "";
            if (!DA.GetData(5, ref p6_pos)) return;
                
            string p7_neg = "";
            if (!DA.GetData(6, ref p7_neg)) return;
                
            int p12_steps = 10;
            if (!DA.GetData(7, ref p12_steps)) return;
                
            double p13_cfg = 8;
            if (!DA.GetData(8, ref p13_cfg)) return;
                
            double p9_weight = 1;
            if (!DA.GetData(9, ref p9_weight)) return;
                
            double p11_gstart = 0;
            if (!DA.GetData(10, ref p11_gstart)) return;
                
            double p10_gend = 1;
            if (!DA.GetData(11, ref p10_gend)) return;
                
            double p14_denoise = 0;
            if (!DA.GetData(12, ref p14_denoise)) return;
                
            int p16_width = 512;
            if (!DA.GetData(13, ref p16_width)) return;
                
            int p17_height = 512;
            if (!DA.GetData(14, ref p17_height)) return;

            int p_CtrlMode = 2;
            if (!DA.GetData(15, ref p_CtrlMode)) return;
                
            int p18_batch = 1;
            if (!DA.GetData(16, ref p18_batch)) return;
                
            int p19_samp = 0;
            if (!DA.GetData(17, ref p19_samp)) return;
                
            int p15_seed = 0;
            if (!DA.GetData(18, ref p15_seed)) return;
            double p15b_seed = 0;
            if (Params.Input[18].SourceCount == 0)
            {
                p15b_seed = -1;
            }
            else
            {
                p15b_seed = p15_seed;
            }
                
            bool rda = false;
            if (!DA.GetData(19, ref rda)) return;
                            
            List<string> data = new List<string>();
            string info = "Not yet run...";

            //ControlNET data
            List<string> keysCN1modules = new List<string>();
            List<string> keysCN1models = new List<string>();
            List<string> keysCN1modulesEsh = new List<string>();
            
            
            Message = "ControlNET v1.X\nOutpainting";            
            keysCN1models = new List<string>{ "None", "control_v11p_sd15_canny [d14c016b]", "control_v11f1p_sd15_depth [cfd03158]", "control_v11f1p_sd15_depth [cfd03158]", 
                "control_v11f1p_sd15_depth [cfd03158]", "control_v11p_sd15_inpaint [ebff9138]", "control_v11p_sd15_inpaint [ebff9138]", "control_v11p_sd15_inpaint [ebff9138]",
                "control_v11p_sd15s2_lineart_anime [3825e83e]", "control_v11p_sd15_lineart [43d4be0d]", "control_v11p_sd15_lineart [43d4be0d]", "control_v11p_sd15_lineart [43d4be0d]", 
                "control_v11p_sd15_mlsd [aca30ff0]", "control_v11p_sd15_normalbae [316696f1]", "control_v11p_sd15_normalbae [316696f1]", "control_v11p_sd15_openpose [cab727d4]", 
                "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]",
                "control_v11p_sd15_scribble [d4ba51ff]", "control_v11p_sd15_scribble [d4ba51ff]", "control_v11p_sd15_scribble [d4ba51ff]", "control_v11p_sd15_seg [e1f51eb9]", 
                "control_v11p_sd15_seg [e1f51eb9]", "control_v11p_sd15_seg [e1f51eb9]", "control_v11e_sd15_shuffle [526bfdae]", "control_v11p_sd15_softedge [a8575a2a]", 
                "control_v11p_sd15_softedge [a8575a2a]", "control_v11p_sd15_softedge [a8575a2a]", "control_v11p_sd15_softedge [a8575a2a]", "control_v11f1e_sd15_tile [a371b31b]", 
                "control_v11f1e_sd15_tile [a371b31b]", "control_v11f1e_sd15_tile [a371b31b]"};
            keysCN1modules = new List<string> {"none", "canny", "depth_leres", "depth_midas", "depth_zoe", "inpaint_global_harmonious", "inpaint_only", "inpaint_only+lama", "lineart_anime",
                "lineart_coarse", "lineart_realistic", "lineart_standard (from white bg & black line)", "mlsd", "normal_bae", "normal_midas", "openpose", "openpose_face", "openpose_faceonly",
                "openpose_full", "openpose_hand", "scribble_hed", "scribble_pidinet", "scribble_xdog", "seg_ofade20k", "seg_ofcoco", "seg_ufade20k", "shuffle", "softedge_hed", "softedge_hedsafe",
                "softedge_pidinet", "softedge_pidisafe", "tile_colorfix", "tile_colorfix+sharp", "tile_resamplen" };
            keysCN1modulesEsh = new List<string> { "bsc", "cny", "dptL", "dptM", "dptZ", "inptH", "inptO", "inptOL", "lartA", "lartC", "lartR", "lartS", "mlsd", "nrmB", "nrmM", "pse", "pseF",
                "pseFO", "pseFU", "pseH", "scbH", "scbP", "scbX", "segOA", "segOC", "segUA", "shff", "softH", "softHS", "softPN", "softPS",
                "tilCF", "tilCFS", "tilR" };
            

            string filePrefix = "";
            if (p0_TypeGen == 0)
            {
                filePrefix = "outPNTt2i";
            }
            else
            {
                filePrefix = "outPNTi2i";
            }
            List<string> resize_mode = new List<string>() { "Just Resize", "Crop and Resize", "Resize and Fill" };
            List<string> control_mode = new List<string>() { "Balanced", "My prompt is more important", "ControlNet is more important" };
            List<string> keysSamplers = new List<string>() { "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun", "DPM++ 2S a", "DPM++ 3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "PLMS", "UniPC", "LCM" };
            string ipAddress = ListenIPport.IPaddress;
            string portaddress = ListenIPport.CustPort;
            string urlBASE = string.Format("http://{0}:{1}", ipAddress, portaddress);
            string urlIMG = "";
            if (p0_TypeGen == 0)
            {
                urlIMG = string.Format("{0}/sdapi/v1/txt2img", urlBASE);
            }
            else if (p0_TypeGen == 1)
            {
                urlIMG = string.Format("{0}/sdapi/v1/img2img", urlBASE);
            }
                
            if (rda)
            {
                //setup networking protocol
                string epPOST = "";
                Bitmap imgBMP = new Bitmap(p4_baseimg);
                string imgBase64 = (""); // convert image to b64 encoded string
                Dictionary<string, Dictionary<string, object>> dicCN;
                Dictionary<string, object> Cn;

                MemoryStream imgBMPms = new MemoryStream();
                imgBMP.Save(imgBMPms, ImageFormat.Png);
                imgBase64 = Convert.ToBase64String(imgBMPms.ToArray());
                imgBMP.Dispose();

                //Create and setup ControlNet args
                if (p0_TypeGen == 0)
                {
                    dicCN = new Dictionary<string, Dictionary<string, object>>();
                    Cn = new Dictionary<string, object>();
                    Cn.Add("args", new List<Dictionary<string, object>>
                            {
                                new Dictionary<string, object>
                                {
                                    { "input_image" , imgBase64 },
                                    { "module" , keysCN1modules[p2_Mode] },
                                    { "model" , keysCN1models[p2_Mode] },
                                    { "weight" , p9_weight },
                                    { "resize_mode", resize_mode[2] },
                                    { "lowvram", true },
                                    { "processor_res", 512 },
                                    { "threshold_a", 100 },
                                    { "threshold_b", 200 },
                                    { "guidance_start", p11_gstart },
                                    { "guidance_end", p10_gend },
                                    { "control_mode", control_mode[p_CtrlMode] },
                                    { "pixel_perfect", true}
                                }
                            });
                    dicCN.Add("ControlNet", Cn);
                    epPOST = JsonConvert.SerializeObject(new
                    {
                        prompt = p6_pos,
                        negative_prompt = p7_neg,
                        seed = p15b_seed,
                        subseed = -1,
                        subseed_strength = 0,
                        batch_size = 1,
                        n_iter = p18_batch,
                        steps = p12_steps,
                        cfg_scale = p13_cfg,
                        denoising_strength = 0.7,
                        width = p16_width,
                        height = p17_height,
                        restore_faces = true,
                        index_of_first_image = 0,
                        sampler_name = keysSamplers[p19_samp],
                        alwayson_scripts = dicCN
                    });
                }
                else
                {
                    epPOST = JsonConvert.SerializeObject(new
                    {
                        prompt = p6_pos,
                        negative_prompt = p7_neg,
                        seed = p15b_seed,
                        sampler_name = keysSamplers[p19_samp],
                        steps = p12_steps,
                        cfg_scale = p13_cfg,
                        width = p16_width,
                        height = p17_height,
                        restore_faces = true,
                        n_iter = p18_batch,
                        init_images = new[] { imgBase64 },
                        include_init_images = false,
                        denoising_strength = p14_denoise,
                        batch_size = 1
                    });
                }
                //convert JSON to byte array
                var data_post = Encoding.UTF8.GetBytes(epPOST);

                //Creating a HTTP object
                HttpWebRequest reqFromPY = (HttpWebRequest)WebRequest.Create(urlIMG);
                reqFromPY.Timeout = p3_TimeOutWR_ms;
                reqFromPY.KeepAlive = true;
                reqFromPY.Method = "POST";
                reqFromPY.ContentType = "application/json";
                reqFromPY.ContentLength = data_post.Length;
                using (var stream = reqFromPY.GetRequestStream())
                {
                    stream.Write(data_post, 0, data_post.Length);
                }
                var response = (HttpWebResponse)reqFromPY.GetResponse();
                dynamic responseJSON = JsonConvert.DeserializeObject<object>(new StreamReader(response.GetResponseStream()).ReadToEnd());
                var responseImg = responseJSON.images;
                var responseParams = responseJSON.parameters;
                JsonConvert.SerializeObject(responseParams);
                var responseInfo = JsonConvert.SerializeObject(responseJSON.info);
                JToken responseInfoJson = JToken.Parse((string)JsonConvert.DeserializeObject(responseInfo));
                List<string> stringsToRemove = new List<string>
                    {
                        "\"prompt\"", "\"all_prompts\"", "\"negative_prompt\"", "\"all_negative_prompts\"", "\"seed\"", "\"all_seeds\"", "\"subseed\"", "\"all_subseeds\"",
                        "\"subseed_strength\"", "\"width\"", "\"height\"", "\"sampler_name\"", "\"cfg_scale\"", "\"steps\"", "\"batch_size\"", "\"restore_faces\"",
                        "\"face_restoration_model\"", "\"sd_model_hash\"", "\"Model\"", "\"seed_resize_from_w\"", "\"seed_resize_from_h\"", "\"denoising_strength\"",
                        "\"extra_generation_params\"", "\"index_of_first_image\"", "\"styles\"","\"job_timestamp\"", "\"clip_skip\"", "\"is_using_inpainting_conditioning\""
                    };
                string[] infoTexts0 = responseInfoJson.Children().Select(c => c.ToString()).Where(s => !stringsToRemove.Any(r => s.StartsWith(r))).ToArray();
                string infoTexts1 = string.Join(" ", infoTexts0);
                List<string> allMatches = new List<string>();
                //Step 1 - Retrieve last-important parts by replacing one by one the splitters with alias tags, and set up a final splitting at x string to get the target string
                // Each line break of the indented JSON becomes CR and a backslash, as on Windows, so the
                // fixed cuts below fit the text on every platform.
                string p1 = @"\r?\n";
                string p2 = "\r\\";
                string tagS = Regex.Replace(infoTexts1, p1, p2);
                string cnSARM = tagS.Split(new string[] { "\"infotexts\": [" }, StringSplitOptions.None)[1].Replace("\\] \"version\":", "*").Split('*')[0];
                string cnString = cnSARM.Replace("\\\"", "").Substring(5);
                string[] stSa = cnString.Remove(cnString.Length - 2).Split(new string[] { "\\nSteps" }, StringSplitOptions.None);
                string stSn;
                if (stSa.Length > 1)
                {
                    stSn = stSa[1];
                }
                else
                {
                    stSn = stSa[0];
                }
                List<string> stSnList = new List<string>();
                stSnList = stSn.Split(new char[] { ',' }).ToList();
                stSnList[0] = string.Format("nSteps: {0}", p12_steps);
                List<string> stSpList = stSnList.Select(s => s.Substring(1)).ToList();
                string versionWeb = stSpList[stSpList.Count - 1].Split(new char[] { ' ' })[1];
                string versionA1111 = string.Format("WebUI: {0}\n", versionWeb);
                stSpList.RemoveAt(stSpList.Count - 1);
                //Step 2 - Build personal tags for organize the output string
                string Prompt = string.Format("Prompt: {0}\n", p6_pos);
                string nPrompt = string.Format("Negative Prompt: {0}\n", p7_neg);

                //Step 3 - Build the header with time, 'ipAddress' and process settings
                long ets = ((DateTimeOffset)DateTime.Now).ToUnixTimeSeconds();
                DateTime time = CustomFX.UnixTimeStampToDateTime(ets);
                string t_string = time.ToString();
                string ipStr = string.Format("IP address: {0}:{1},\n", ipAddress, portaddress);
                string timeStr = string.Format("Datetime: {0},", t_string);
                string batchStr = string.Format("N images: {0},", p18_batch);
                string cType = "";
                if (p0_TypeGen == 0)
                {
                    cType = "Process: CN v1.X.X/Outpaint T2I";

                }
                else
                {
                    cType = "Process: CN v1.X.X/Outpaint I2I";
                }
                List<string> stSpMerge = new List<string>
                {
                    timeStr, ipStr, Prompt, nPrompt, batchStr, cType, versionA1111
                };
                List<string> p05 = new List<string>();
                p05 = stSpList;
                //append the head string list
                for (int i = 0; i < stSpMerge.Count(); i++)
                {
                    p05.Insert(i, stSpMerge[i]);
                }
                //render the final output string
                string inforef0List = string.Join("\n", p05);
                //clean the string by a list of removeable char
                List<char> toRemoveChar = new List<char>();
                toRemoveChar.Add('{');
                toRemoveChar.Add('}');
                toRemoveChar.Add('"');
                string infoRender = inforef0List;
                foreach (char removeChar in toRemoveChar)
                {
                    infoRender = infoRender.Replace(removeChar.ToString(), string.Empty);
                } 
                //Step 4 - Check output folder and save the image with embedded parameters in the directory path
                if (!Directory.Exists(p1_directoryPath))
                {
                    Directory.CreateDirectory(p1_directoryPath);
                }
                for (int i = 0; i < responseImg.Count; i++)
                {
                    Bitmap p0WB = CustomFX.Base64StringToBitmap((string)responseImg[i]);
                    // the parameters are stored in the image description property (ID=270)
                    PropertyItem propItem = p0WB.PropertyItems[0]; //start by an existing index
                    propItem.Id = 270;
                    propItem.Type = 2; // type ascii
                    string parameterString = infoRender;
                    byte[] parameterBytes = Encoding.ASCII.GetBytes(parameterString + "\0");
                    propItem.Value = parameterBytes;
                    propItem.Len = parameterBytes.Length;
                    p0WB.SetPropertyItem(propItem);
                    //Saving the final image to the directory path
                    string filename = string.Format("{0}-{1}_img_{2}_{3}.png", filePrefix, keysCN1modulesEsh[p2_Mode], ets, i + 1);
                    string path = Path.Combine(p1_directoryPath, filename);
                    p0WB.Save(path);
                }
                data = Directory.GetFiles(p1_directoryPath, "*.png").ToList();
                response.Close();
                reqFromPY.Abort();
                info = infoRender;
                
            }
            else
            {
                data = Directory.Exists(p1_directoryPath) ? Directory.GetFiles(p1_directoryPath, "*.png").ToList() : new List<string>();
            }

            DA.SetDataList(0, data);
            DA.SetData(1, info);
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.AIoutpnt_icon1_24;

        public override Guid ComponentGuid
        {
            get { return new Guid("77E43DA7-3132-4D20-96A5-3A27C6FAF718"); }
        }
    }
}
