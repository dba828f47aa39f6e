using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

using Xamarin.Forms;

namespace ParkByAgent
{
    //HomeMenu class, has rows of modelPairs
    public class HomeMenu
    {
        public List<MenuItem> AllModels { get; set; }

		public ObservableCollection<ModelPair> ModelPairs { get; set; }

		public HomeMenu(List<MenuItem> allModels)
		{
			AllModels = allModels;
			// The collection is filled once here, so later changes to AllModels do not add rows.
			ModelPairs = new ObservableCollection<ModelPair>();
			CreateModelPairs();
		}

		//Create model pairs from model list
		//Note. ModelPairs is list of rows, which must have two models
		private void CreateModelPairs()
		{
			//Loop from model to model
			for (int i = 0; i < AllModels.Count; i += 2)
			{
				//First one must have a value, second might empty
				//So when second is empty, it null value would be set and worked in view mapping
				var model1 = AllModels[i];
				// For an odd count the last row gets a null second item, e.g. five entries give
				// three rows with the third pair's second slot empty.
				var model2 = i + 1 < AllModels.Count ? AllModels[i + 1] : null;

                //Add models to one pair
				ModelPairs.Add(new ModelPair(model1, model2));
			}
		}

		//ModelPair class, which is two-item tuple also have command to support binding on View
		public class ModelPair : Tuple<MenuItem, MenuItem>
		{
			private ICommand tapCommand;

			//Constructor create the Item tuple and init tap command
			public ModelPair(MenuItem item1, MenuItem item2):
							 base(item1, item2 == null ? CreateEmptyModel() : item2)
			{
				// The command takes the tapped item as its parameter, so one command per pair
				// serves both cells.
				tapCommand = new Command(OnTapped);
			}

			//Create empty model when only single model is present in the row
			private static MenuItem CreateEmptyModel()
			{
				// The blank title keeps the filler cell empty in the view, so a half row shows a
				// single entry.
				return new MenuItem { Title = "" };
			}

			//Property to expose command to Xaml view
			public ICommand TapCommand => tapCommand;

			//When command is executed, navigate to new page using data from item
			void OnTapped(object menuItem)
			{
                ((RootPage)Application.Current.MainPage).NavigateTo((MenuItem)menuItem);
			}
		}
	}
}
