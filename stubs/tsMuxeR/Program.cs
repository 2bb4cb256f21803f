// Stand-in for tsMuxeR, made for M3U8-Downloader: it does only what src/Contador.cs calls.
// tsMuxeR <part.ts>: lists the part's H.264, AAC and MPEG audio tracks and the video frame rate.
// tsMuxeR <meta file> <out.ts>: joins the parts that the meta file lists, keeping the PAT, PMT and listed tracks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

class TsMuxer {
	static IEnumerable<byte[]> Packets(string file) {
		byte[] data=File.ReadAllBytes(file);
		for(int i=0;i+188<=data.Length;i+=188){
			byte[] p=new byte[188];
			Array.Copy(data,i,p,0,188);
			yield return p;
		}
	}

	static int Pid(byte[] p) {
		return ((p[1]&0x1F)<<8)|p[2];
	}

	//start of the payload of a packet that begins a section or PES packet, -1 if it doesn't
	static int Payload(byte[] p) {
		if((p[1]&0x40)==0 || (p[3]&0x10)==0){
			return -1;
		}
		return (p[3]&0x20)!=0 ? 5+p[4] : 4;
	}

	//PMT PID from the PAT, and stream type of each elementary PID from the PMT
	static int Tracks(string file, Dictionary<int,int> tracks) {
		int pmt=-1;
		foreach(byte[] p in Packets(file)){
			int o=Payload(p);
			if(o<0 || (Pid(p)!=0 && Pid(p)!=pmt)){
				continue;
			}
			o+=1+p[o];
			int end=o+3+(((p[o+1]&0x0F)<<8)|p[o+2])-4;
			if(Pid(p)==0){
				pmt=((p[o+10]&0x1F)<<8)|p[o+11];
				continue;
			}
			for(int s=o+12+(((p[o+10]&0x0F)<<8)|p[o+11]);s<end;s+=5+(((p[s+3]&0x0F)<<8)|p[s+4])){
				tracks[((p[s+1]&0x1F)<<8)|p[s+2]]=p[s];
			}
			return pmt;
		}
		return pmt;
	}

	static void Main(string[] args) {
		var tracks=new Dictionary<int,int>();
		if(args.Length==1){
			Tracks(args[0],tracks);
			foreach(var t in tracks){
				string id=t.Value==0x1B ? "V_MPEG4/ISO/AVC" : t.Value==0x0F ? "A_AAC" : t.Value==0x03 || t.Value==0x04 ? "A_MP3" : null;
				if(id==null){
					continue;
				}
				Console.WriteLine("Track ID:    "+t.Key);
				Console.WriteLine("Stream ID:   "+id);
				if(t.Value==0x1B){
					var pts=new List<long>();
					foreach(byte[] p in Packets(args[0])){
						int o=Payload(p);
						if(o>=0 && Pid(p)==t.Key && (p[o+7]&0x80)!=0){
							o+=9;
							pts.Add(((long)(p[o]&0x0E)<<29)|((long)p[o+1]<<22)|((long)(p[o+2]>>1)<<15)|((long)p[o+3]<<7)|((long)p[o+4]>>1));
						}
					}
					pts.Sort();
					var steps=pts.Zip(pts.Skip(1),(a,b)=>b-a).Where(d=>d>0).ToList();
					Console.WriteLine("Frame rate: "+(steps.Count==0 ? "not found" : (90000.0/steps.Min()).ToString("0.###")));
				}
			}
			return;
		}
		var pids=new HashSet<int>{0};
		string[] parts={};
		foreach(string line in File.ReadAllLines(args[0]).Skip(1)){
			string[] fields=line.Split(new[]{", "},StringSplitOptions.None);
			if(fields.Length>2){
				parts=fields[1].Split('+').Select(f=>f.Trim('"')).ToArray();
				pids.Add(int.Parse(fields.Last().Trim().Substring(6)));
			}
		}
		using(var output=File.Create(args[1])){
			foreach(string part in parts){
				int pmt=Tracks(part,tracks);
				foreach(byte[] p in Packets(part)){
					if(Pid(p)==pmt || pids.Contains(Pid(p))){
						output.Write(p,0,188);
					}
				}
			}
		}
		Console.WriteLine(parts.Length+" parts joined into "+args[1]);
	}
}
