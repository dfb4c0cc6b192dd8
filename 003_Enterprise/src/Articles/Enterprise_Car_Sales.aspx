<%@ Page Title="Enterprise Car Sales" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.Articles.Enterprise_Car_Sales" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Enterprise Car Sales</h1>
</asp:Content>
